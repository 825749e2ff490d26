/*
 * Holds user-scoped settings for card terminal, payment gateway, transaction service, QR payment
 * and tax-service access, each with a default compiled in. All callers share a single synchronized
 * instance reached through Default. Each property reads and writes the base class's string-keyed
 * store. Default texts are converted to the property's type when first read, and edits persist for
 * the current user only after Save is called on that instance.
 */
using System.Configuration;

namespace EVTEVEX
{
    internal class COptions : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the new instance so that concurrent reads and writes go through a
        /// lock. The static initializer builds it once, on first use of the class.
        /// </summary>
        private static COptions defaultInstance = (COptions)Synchronized(new COptions());

        /// <summary>
        /// Use this shared instance rather than a new COptions. That way an edit made in one place
        /// is seen everywhere and saved together with the rest.
        /// </summary>
        public static COptions Default => defaultInstance;

        /// <summary>
        /// Mono writes the settings not assigned in this process back empty, so each is assigned
        /// its own value before the base class saves.
        /// </summary>
        public override void Save()
        {
            foreach (SettingsProperty p in Properties) this[p.Name] = this[p.Name];
            base.Save();
        }

        [UserScopedSetting]
        [DefaultSettingValue("203.0.113.10")]
        public string CardHostIp
        {
            // The indexer key must equal the property name. A mismatch throws
            // SettingsPropertyNotFoundException at run time rather than failing to compile. Every
            // property below follows the same pattern, so renaming one means renaming its key too.
            get { return ((string)this["CardHostIp"]); }
            set { this["CardHostIp"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("16090")]
        public int CardHostPort
        {
            // The default text is converted to int by the settings provider. The unboxing cast
            // holds because the setting's type is taken from the property's type.
            get { return ((int)this["CardHostPort"]); }
            set { this["CardHostPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("789")]
        public string CardHostMI
        {
            get { return ((string)this["CardHostMI"]); }
            set { this["CardHostMI"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("132")]
        public string CardHostTN
        {
            get { return ((string)this["CardHostTN"]); }
            set { this["CardHostTN"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("GRP")]
        public string IpPosCompany
        {
            get { return ((string)this["IpPosCompany"]); }
            set { this["IpPosCompany"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("IPPOS_COOKIE")]
        public string IpPosCookie
        {
            get { return ((string)this["IpPosCookie"]); }
            set { this["IpPosCookie"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("16003010")]
        public string IpPosMasterOper
        {
            get { return ((string)this["IpPosMasterOper"]); }
            set { this["IpPosMasterOper"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("16003000")]
        public string IpPosOper
        {
            get { return ((string)this["IpPosOper"]);}
            set { this["IpPosOper"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public string IpPosRole
        {
            get { return ((string)this["IpPosRole"]); }
            set { this["IpPosRole"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("http://172.16.116.32:2004//nes.s.Web/NesFront")]
        public string IpPosUrl
        {
            get { return ((string)this["IpPosUrl"]); }
            set { this["IpPosUrl"] = value; }
        }

        /// <summary>
        /// The default is a key in the RSAKeyValue XML layout that RSA.FromXmlString reads,
        /// carrying only Modulus and Exponent. It is kept as one string, so the whole XML is
        /// replaced as a unit in the user config.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("<RSAKeyValue><Modulus>n0GT9szLkGl6ST349vqiMqXnYOv0S64FKmtecYFxztDHy89baEezBNtefeHGLKtFCWehshLoqd/ClYb0zm/A2Jhbxc6+nHeJCw3jLsh9qJsgyg2qYcTYxUEA3UCOIz0uHu6BRB+ZQpASAn1jN1OFAQeP3CaIEy2+QxWZHKPHkNE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>")]
        public string OtsKey
        {
            get { return ((string)this["OtsKey"]); }
            set { this["OtsKey"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("http://192.168.71.33:8087/")]
        public string OtsUrl
        {
            get { return ((string)this["OtsUrl"]); }
            set { this["OtsUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("#000000")]
        public string QrColor
        {
            // The colour is stored as text. Any parsing into a colour value happens where it is
            // read, so a malformed value is not caught here.
            get { return ((string)this["QrColor"]); }
            set { this["QrColor"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("44452")]
        public string QrPayeeCode
        {
            get { return ((string)this["QrPayeeCode"]); }
            set { this["QrPayeeCode"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("44452")]
        public string QrPosNo
        {
            // This shares its default with QrPayeeCode but is a separate entry. Changing one does
            // not change the other.
            get { return ((string)this["QrPosNo"]); }
            set { this["QrPosNo"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("150")]
        public int QrSize
        {
            get { return ((int)(this["QrSize"])); }
            set { this["QrSize"] = (value); }
        }

        [UserScopedSetting]
        [DefaultSettingValue("5")]
        public int QrCheckCount
        {
            // QrCheckCount, QrCheckInterval and QrTimeOut are independent ints. No relation
            // between them and no range is enforced here, so zero or negative values are saved as
            // given.
            get { return ((int)this["QrCheckCount"]); }
            set { this["QrCheckCount"] = (value); }
        }

        [UserScopedSetting]
        [DefaultSettingValue("10")]
        public int QrCheckInterval
        {
            get { return ((int)this["QrCheckInterval"]); }
            set { this["QrCheckInterval"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("180")]
        public int QrTimeOut
        {
            get { return ((int)this["QrTimeOut"]); }
            set { this["QrTimeOut"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("TALNEVAN_PASSWORD")]
        public string TalnevanVatPass
        {
            // TalnevanVatPass, TalnevanVatUrl and TalnevanVatUser are edited and saved as separate entries.
            // Nothing here keeps them consistent with each other.
            get { return ((string)this["TalnevanVatPass"]); }
            set { this["TalnevanVatPass"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("http://203.0.113.10:8081/payment_service.php")]
        public string TalnevanVatUrl
        {
            get { return ((string)this["TalnevanVatUrl"]); }
            set { this["TalnevanVatUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("TALNEVAN_USER")]
        public string TalnevanVatUser
        {
            get { return ((string)this["TalnevanVatUser"]); }
            set { this["TalnevanVatUser"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("ipPOS transaction")]
        public string TranDesc
        {
            get { return ((string)this["TranDesc"]); }
            set { this["TranDesc"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("true")]
        public bool GetVatpsUserDev
        {
            // The default text "true" is parsed to bool. Like the other user-scoped values, it can
            // be changed per user without touching the application-scoped config.
            get { return ((bool)this["GetVatpsUserDev"]); }
            set { this["GetVatpsUserDev"] = value; }
        }
    }
}
