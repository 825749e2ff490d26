/*
 * Downloads files from a web service configured in COptions and saves them beside the assembly.
 * getBinFile and getFontFile each POST a small bracketed body, with an operation code in the op
 * header and a session cookie. Each strips surrounding quotes from the reply and, unless it is an
 * empty object, decodes the fileValue field from Base64 and writes it to a fixed file name,
 * replacing any earlier copy. getBinFile also sets process-wide certificate and TLS settings,
 * which later requests, including those from getFontFile, then use.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using EVTEVEX.Entity;
using Newtonsoft.Json;
using System.Net.Security;
using TORRIDOR.OTSApi;

namespace EVTEVEX
{
    class Ippos
    {
        /// <summary>
        /// Read from COptions.Default on every access, so a changed setting applies to the next
        /// request.
        /// </summary>
        private string url => COptions.Default.IpPosUrl;

        private string operCode;
        private string operCodeFont;
        private string cookie => COptions.Default.IpPosCookie;
        private string posName = "IPPOS(v1.0)_sign.bin";
        private string fontName = "S300_Font.bin";

        public Ippos()
        {
            // Operation codes sent in the op header: operCode is used by getBinFile and
            // operCodeFont by getFontFile.
            this.operCode = "16002079";
            this.operCodeFont = "16002081";
        }

        public bool ValidateServerCertificate(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public void getBinFile(string posType)
        {
            // posType is wrapped in brackets without quotes. For example, "S300" is sent as
            // [S300].
            string sendData = "[" + posType + "]";
            byte[] data = Encoding.UTF8.GetBytes(sendData);

            // These are static ServicePointManager settings, so they affect every later HTTP
            // request in the process, not just this one.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Credentials = CredentialCache.DefaultCredentials;
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.ContentLength = data.Length;
            req.KeepAlive = false;
            req.UseDefaultCredentials = true;

            // The session value from COptions is sent as the NESSESSION cookie on each request.
            req.Headers.Add("Cookie", "NESSESSION=" + cookie);
            req.Headers.Add("op", operCode);

            Stream requestStream = req.GetRequestStream();
            requestStream.Write(data, 0, data.Length);

            requestStream.Flush();
            requestStream.Close();

            HttpWebResponse webResp = (HttpWebResponse)req.GetResponse();

            string result = "";

            using (var sr = new StreamReader(webResp.GetResponseStream(), Encoding.UTF8))
            {
                result = sr.ReadToEnd();
            }

            // HttpWebRequest.GetResponse throws WebException for error statuses, so this check
            // only skips other non-200 responses, without saving anything.
            if (webResp.StatusCode == HttpStatusCode.OK)
            {
                // One quote is removed at each end. For example, a reply of {} wrapped in quotes
                // becomes {}, which ends the method with nothing written.
                if (result.StartsWith("\""))
                    result = result.Substring(1);

                if (result.EndsWith("\""))
                    result = result.Substring(0, result.Length - 1);

                if (result.Equals("{}"))
                {
                    return;
                }

                IpposPicture file = JsonConvert.DeserializeObject<IpposPicture>(result, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                if (file != null)
                {
                    // FromBase64String throws FormatException when fileValue is not valid Base64.
                    // File.WriteAllBytes replaces any existing file of the same name.
                    byte[] fileData = Convert.FromBase64String(file.fileValue);
                    File.WriteAllBytes(CConst.GetWorkingFolder() + "\\" + posName, fileData);
                }
            }           
        }

        /// <summary>
        /// Same request and reply handling as getBinFile, but with an empty bracket body and
        /// operCodeFont, saving to fontName. It sets no certificate callback or protocol itself, so
        /// it uses whatever ServicePointManager currently holds, such as the values set by an
        /// earlier getBinFile call.
        /// </summary>
        public void getFontFile()
        {
            string sendData = "[]";
            byte[] data = Encoding.UTF8.GetBytes(sendData);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Credentials = CredentialCache.DefaultCredentials;
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.ContentLength = data.Length;
            req.KeepAlive = false;
            req.UseDefaultCredentials = true;

            req.Headers.Add("Cookie", "NESSESSION=" + cookie);
            req.Headers.Add("op", operCodeFont);

            Stream requestStream = req.GetRequestStream();
            requestStream.Write(data, 0, data.Length);

            requestStream.Flush();
            requestStream.Close();

            HttpWebResponse webResp = (HttpWebResponse)req.GetResponse();

            string result = "";

            using (var sr = new StreamReader(webResp.GetResponseStream(), Encoding.UTF8))
            {
                result = sr.ReadToEnd();
            }

            if (webResp.StatusCode == HttpStatusCode.OK)
            {
                if (result.StartsWith("\""))
                    result = result.Substring(1);

                if (result.EndsWith("\""))
                    result = result.Substring(0, result.Length - 1);

                if (result.Equals("{}"))
                {
                    return;
                }

                IpposPicture file = JsonConvert.DeserializeObject<IpposPicture>(result, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                if (file != null)
                {
                    byte[] fileData = Convert.FromBase64String(file.fileValue);
                    File.WriteAllBytes(CConst.GetWorkingFolder() + "\\" + fontName, fileData);
                }
            }
        }
    }
}
