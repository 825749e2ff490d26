/*
 * Holds values shared across the application: data and image file names, a number format, user
 * messages and the title, plus small helpers. IsNumAllow filters key characters. GetTerminalinfo
 * reports the host name, an IPv4 address and a MAC address. GetWorkingFolder returns the folder of
 * the running assembly, which the other classes use as the base for log and data paths.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Reflection;

namespace EVTEVEX
{
    class CConst
    {
        public static string FILE_EMV_APPS = "EmvAppList.dat";
        public static string FILE_EMV_CAPK = "EmvKey.dat";
        public static string FILE_ERR_HOST = "ErrMsgHost.dat";

        public static string FILE_CFG_CURR = "CfgCurrency.dat";
        public static string FILE_CFG_TRAN = "CfgTran.dat";

        public static string FILE_EDC_INFO = "EdcInfo.dat";
        public static string FILE_BIN_LIST = "BinRange.dat";

        public static string FILE_ERROR_PIC = "error.png";
        public static string FILE_PROCESSING_PIC = "processing.gif";
        public static string FILE_HEAD1_PIC = "head_1.png";
        public static string FILE_HEADMAIN_PIC = "head_main.png";
        public static string FILE_HEAD2_PIC = "head_2.png";
        public static string FILE_LOGO_PIC = "logo.png";
        public static string FILE_SUCCESS_PIC = "success.png";

        /// <summary>
        /// Custom numeric format with group separators and exactly two decimals. For example,
        /// 1234567.5 gives 1,234,567.50 and 0 gives 0.00 in a culture that uses comma and dot.
        /// </summary>
        public static string gFORMAT_NUMBER = "#,###,###,###,##0.00";

        /// <summary>
        /// eCancel is 0 and eCheck, being next, is 1.
        /// </summary>
        public enum e3065Mode
        {
            eCancel = 0,
            eCheck
        }

        public static bool IsNumAllow(char pval)
        {
            int[] filterKeyCodes = new int[] {49, 50, 51, 52, 53, 54, 55, 56, 57, 48, // =====> numbers 
                                                   3,     // =====> ^C
                                                   22,    // =====> ^V
                                                   8 };  // =====> Back space

            int intval = Convert.ToInt32(pval);
            // Array.Find returns the matching code, or int's default 0 when nothing matches, so 0
            // means rejected. For example, '7' (55) is found and allowed, while 'a' (97) gives 0
            // and is refused.
            intval = Array.Find(filterKeyCodes, i => i == intval);

            if (intval == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Mongolian user messages: required information is missing, the transaction amount is
        /// wrong, and the mobile phone number is wrong.
        /// </summary>
        public static string gValidationMsg = "Шаардлагатай мэдээлэл дутуу байна.";
        public static string gWrongTAMsg = "Гүйлгээний дүн буруу байна!";
        public static string gWrongCIMsg = "Гар утасны дугаар буруу байна!";

        public static string gAppTitle = "ipPOS";

        /// <summary>
        /// pHOST gets the first dot-separated label of the DNS host name. pIP ends as the last IPv4
        /// address in the list, because the loop overwrites it. pMAC comes from the first
        /// interface, in the order the OS reports them, whose status is Up, and the early return
        /// stops the search there. A value with no match keeps what the caller passed in.
        /// </summary>
        public static void GetTerminalinfo(ref string pHOST, ref string pIP, ref string pMAC)
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            pHOST = host.HostName.Split('.')[0];
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    pIP = ip.ToString();
                }
            }

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    pMAC = nic.GetPhysicalAddress().ToString();
                    return;
                }
            }

            return;
        }

        public static string GetWorkingFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

    }
}
