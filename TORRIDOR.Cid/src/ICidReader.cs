/*
 * Contract shared by the card readers. A reader lists readers by name and initialises one, reports
 * its state and last error, reads the card's text and picture into the holder properties, and
 * shows or applies settings held as a parameter string. Windows Forms is referenced for the
 * DialogResult that SettingsShow returns.
 */
using System;
using System.Windows.Forms;

namespace TORRIDOR.Cid
{
    /// <summary>What every ID-card reader offers: PaxReaderSP30, PaxReaderSP300 and TwinReader.</summary>
    public interface ICidReader
    {
        uint LastError { get; }
        States State { get; }
        string ReaderName { get; set; }
        string Parameter { get; }
        int ReceiveTimeoutSeconds { get; set; }
        bool EnableFileLog { get; set; }
        bool IsReady { get; }

        string RegisterNo { get; }
        DateTime BirthDate { get; }
        string Sex { get; }
        string GivenName { get; }
        string Surname { get; }
        string FamilyName { get; }
        DateTime ExpiryDate { get; }
        DateTime IssueDate { get; }
        string CardNo1 { get; }
        string CardNo2 { get; }
        string Address { get; }
        byte[] PictureData { get; }

        string[] GetReaderList();
        void Init(string readername);
        States GetStatus();
        uint ReadText();
        uint ReadPicture();
        DialogResult SettingsShow();
        void SettingsSet(string parameter);
    }
}
