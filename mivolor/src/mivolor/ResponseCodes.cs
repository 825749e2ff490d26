/*
 * Defines a fixed set of numbered transaction outcome codes, each tagged with a
 * System.ComponentModel Description text and, for two members, an IsOk(true) marker. The enum
 * holds no logic: the integer values and attributes are the contract, so changing a number or
 * moving a marker changes what every reader of this enum sees.
 */
using System.ComponentModel;

namespace mivolor
{
    /// <summary>
    /// Values are sparse, so a cast such as (ResponseCodes)2 is legal C# but gives an unnamed value
    /// that Enum.IsDefined rejects and that has no Description or IsOk attribute to read.
    /// </summary>
    public enum ResponseCodes
    {
        /// <summary>
        /// Approved is 0, which is also the default of any uninitialised ResponseCodes variable or
        /// field, so an unset code reads as this IsOk success.
        /// </summary>
        [IsOk(true)]
        [Description("Гүйлгээ амжилттай хийгдлээ")]
        Approved = 0 ,

        [Description("Гүйлгээ хийх явцад алдаа гарлаа")]
        TransactionFailed = 1 ,

        [Description("Форматын алдаа гарлаа")]
        FormatError = 3 ,

        [Description("Гүйлгээ зөвшөөрөгдөхгүй")]
        ExternalDecline = 5 ,

        [Description("Гүйлгээний төрөл зөвшөөрөгдөхгүй")]
        InvalidTransaction = 12 ,

        [Description("Терминалын лимит хэтэрсэн байна")]
        MerchantLimitExceeded = 13 ,

        [Description("Картын соронзон туузны мэдээлэл буруу байна")]
        InvalidTrack2 = 14 ,

        [Description("Биллийн жагсаалтаас сонголт хийнэ үү")]
        SelectBill = 22 ,

        [Description("ПИН кодын нууцлал стандарт бус байна")]
        WeakPIN = 25 ,

        [Description("Буруу форматтай байна")]
        InvalidFormat = 30 ,

        [Description("Хаягдсан карт байна")]
        LostCard = 41 ,

        [Description("Хулгайлагдсан карт байна")]
        StolenCard = 43 ,

        [Description("Үлдэгдэл хүрэлцэхгүй байна")]
        InsufficientFunds = 51 ,

        [Description("Картын хугацаа дууссан байна")]
        ExpiredCard = 54 ,

        [Description("ПИН код буруу байна")]
        InvalidPINtriesExceeded = 55 ,

        [Description("Гүйлгээний төрөл буруу байна")]
        InvalidProcessingCode = 58 ,

        [Description("Мессеж нууцлах түлхүүрийн алдаа")]
        InvalidMAC = 62 ,

        [Description("Ашиглах лимит хэтэрсэн байна")]
        UsesLimitExceeded = 65 ,

        [Description("Үндсэн гүйлгээний мэдээлэл олдсонгүй")]
        OriginalRequestNotFound = 78 ,

        [Description("Картын мэдээлэл шалгахад алдаа гарлаа")]
        WrongFormatOfCustomerInformationField = 81 ,

        [Description("Препэйд код олдсонгүй")]
        PrepaidCodeNotFound = 82 ,

        [Description("Төхөөрөмжийн дугаар буруу байна. Банктай холбоо барина уу")]
        InvalidTerminalId = 89 ,

        [Description("Карт гаргагч банктай холбогдож чадаагүй")]
        DestinationNotAvailable = 91 ,

        [Description("Давхардсан хүсэлт тул дахин гүйлгээ хийнэ үү")]
        DuplicateTransmission = 94 ,

        /// <summary>
        /// Value 95 carries the same IsOk(true) marker and the same Description text as Approved,
        /// so only its number or name tells the two apart.
        /// </summary>
        [IsOk(true)]
        [Description("Гүйлгээ амжилттай хийгдлээ")]
        ReconcileErrorShouldStartBatchUpload = 95 ,

        [Description("Терминалын мэдээлэл буруу байна. Банктай холбогдоно уу")]
        SystemError = 96 ,

        /// <summary>
        /// Values jump from 96 to 1001 here; these members mix naming styles, such as KeyBurnFailed
        /// and BUILD_MSG_FAILED, and must be referenced exactly as spelled.
        /// </summary>
        [Description("Түлхүүр шарахад алдаа гарлаа")]
        KeyBurnFailed = 1001 ,

        [Description("Карт эзэмшигч гүйлгээг цуцаллаа")]
        CanceledByUser = 1002 ,

        [Description("Мессеж бэлдэхэд алдаа гарлаа")]
        BUILD_MSG_FAILED = 1003 ,

        [Description("Карт уншихад алдаа гарлаа")]
        CARD_READ_ERR = 1004 ,

        [Description("Буцаагдсан гүйлгээ байна")]
        TransactionAlreadyHasVoided = 1005 ,

        [Description("Буцаалтын гүйлгээний мэдээлэл олдсонгүй")]
        TRANSACTION_NOT_FOUND = 1006 ,

        [Description("Буцаалтын гүйлгээн дээр өөр карт ашиглах боломжгүй")]
        TransactionCancelledDueToDifferentCard = 1007 ,

        [Description("Сүүлийн гүйлгээний мэдээлэл олдсонгүй")]
        NoTransactionIsAvailable = 1008 ,

        [Description("Мессеж задлахад алдаа гарлаа")]
        UNPACK_MSG_FAILED = 1009 ,

        [Description("Функц олдсонгүй")]
        OperationNotFound = 1010 ,

        /// <summary>
        /// A member added after this one without an explicit value would get 1012, one past
        /// TRAN_LIMIT_EXCEED.
        /// </summary>
        [Description("Гүйлгээний хязгаар хэтэрсэн")]
        TRAN_LIMIT_EXCEED = 1011 ,
    }
}
