/*
 * Sends a raw request to a card host over TCP, optionally over TLS, and returns the reply bytes.
 * The constructor reads the expected server name and a pinned certificate from files beside the
 * assembly. Send opens a new connection per call. On the TLS path it first checks the
 * certificate's CN against that name through CheckCertName, then authenticates using
 * ValidatePinnedCertificate and reads the reply with ReadMessage. Without TLS, Send polls the
 * socket for the reply itself. While the static logging flag is on, request and reply data are
 * written to log files in the working folder.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using EVTEVEX.Entity;
using TORRIDOR.OTSApi;
using System.Reflection;

namespace EVTEVEX
{
    class CardHost
    {
        private string host;
        private int port;
        private bool useSSL = false;
        private string certName;
        private string cert;
        /// <summary>
        /// Static, so it is shared by every CardHost: setFlagLog on any one instance turns logging
        /// on or off for all of them. Starts as true.
        /// </summary>
        private static bool flagLog = true;
        private string logPath;

        public void setFlagLog(bool flag)
        {
            flagLog = flag;
        }

        public CardHost(string host, int port, bool useSSL = false)
        {
            this.host = host;
            this.port = port;
            this.useSSL = useSSL;

            logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string certNamePath = logPath + "\\hostcertname.txt";
            string certPath = logPath + "\\hostcert.cer";
            // Both files must exist. Otherwise only a message box is shown and certName and cert
            // stay null, though the TLS path of Send reads both.
            if (File.Exists(certNamePath) && File.Exists(certPath))
            {
                this.certName = System.IO.File.ReadAllText(certNamePath);
                this.cert = System.IO.File.ReadAllText(certPath);
            }
            else
            {
                MessageBox.Show("Cert Files not found");
            }

        }

        public byte[] Send(byte[] data, int size)
        {
            TcpClient client = new TcpClient();

            // Taken before Connect, so on the plain path the 30-second limit also counts the time
            // spent connecting.
            DateTime sTime = DateTime.Now;

            try
            {

                client.Connect(host, port);

                if (useSSL)
                {
                    // Check server name.
                    if (!CheckCertName())
                    {
                        string strerr = string.Format("Wrong certificate name! Connect to CardHost with SSL. Host:{0}, Port:{1}", host, port.ToString());
                        throw new Exception(strerr);
                    }

                    try
                    {
                        // leaveInnerStreamOpen is true, so the underlying network stream is closed
                        // by client.Close in the finally block rather than by the SslStream.
                        // ValidatePinnedCertificate decides whether the server certificate is
                        // accepted.
                        SslStream stream = new SslStream(client.GetStream(), true, new RemoteCertificateValidationCallback(ValidatePinnedCertificate), null);

                        // Applies to each Read, in milliseconds. It is what ends a ReadMessage
                        // read that the server never answers.
                        stream.ReadTimeout = 30000;

                        // certName is sent as the target host name. A certificate that does not
                        // match it raises a policy error, which ValidatePinnedCertificate can
                        // still accept by pinning.
                        stream.AuthenticateAsClient(this.certName);

                        //send data
                        stream.Write(data, 0, size);
                        stream.Flush();

                        //receive data from card server.
                        byte[] result = ReadMessage(stream);

                        return result;

                    }
                    catch (Exception e)
                    {
                        // Any failure in the TLS exchange, including the size error from
                        // ReadMessage, is rethrown as a plain Exception carrying host, port and
                        // the original message. The original exception type is not kept.
                        String strerr = string.Format("Connection failed to CardHost with SSL. Host:{0}, Port:{1}, Error: {2}", host, port.ToString(), e.Message);
                        throw new Exception(strerr);
                    }
                }
                else
                {
                    //send data
                    Stream ns = null;
                    try
                    {
                        ns = client.GetStream();
                        ns.Write(data, 0, size);
                    }
                    catch (Exception e)
                    {
                        String strerr = string.Format("Connection failed to CardHost wout SSL. Host:{0}, Port:{1}, Error: {2}", host, port.ToString(), e.Message);
                        throw new Exception(strerr);
                    }

                    //receive data from card server.
                    while (true)
                    {
                        // Polls until some bytes have arrived, then returns the first batch read;
                        // bytes arriving after that Read are not collected. The array is trimmed
                        // to the count Read actually returned.
                        if (client.Available > 0)
                        {
                            byte[] result = new byte[client.Available];
                            Array.Resize(ref result, ns.Read(result, 0, result.Length));

                            if (flagLog)
                            {
                                Func.WriteLog(CConst.GetWorkingFolder() + "\\CardResTime.log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": " + data);
                                Func.WriteBytesToFile(CConst.GetWorkingFolder() + "\\ISO8583Res_.log", result);
                            }

                            return result;
                        }

                        // If we reach 30 second timeout, throw timeout error
                        if (DateTime.Now.Subtract(sTime).TotalSeconds >= 30)
                        {
                            string strerr = string.Format("Execute timeout! Send to CardHost wout SSL. Host:{0}, Port:{1}", host, port.ToString());
                            throw new Exception(strerr);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Runs on every exit path, including returns and thrown errors.
                client.Close();
            }
        }

        public static bool ValidateServerCertificate(object sender, X509Certificate certificate
                                                        ,X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when chain and name validation report no errors at all.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private bool ValidatePinnedCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Standard validation comes first. If it fails, the presented certificate is still
            // accepted when its raw bytes equal those of the certificate read from hostcert.cer.
            // With no presented certificate or no file text, it is rejected.
            if (ValidateServerCertificate(sender, certificate, chain, sslPolicyErrors))
                return true;
            if (certificate == null || string.IsNullOrEmpty(this.cert))
                return false;
            // The file was read as text, so it is turned back into bytes with ASCII before being
            // parsed as a certificate.
            X509Certificate2 pinned = new X509Certificate2(System.Text.Encoding.ASCII.GetBytes(this.cert));
            return pinned.GetRawCertData().SequenceEqual(certificate.GetRawCertData());
        }

        public static X509Certificate SelectLocalCertificate(Object sender, string targetHost
                                                                , X509CertificateCollection localCertificates
                                                                , X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            // The relative path is resolved against the process's current directory, not the
            // assembly folder used by the constructor.
            return new X509Certificate("hostcert.cer");
        }

        /// <summary>
        /// Reads the reply in chunks of up to 1024 bytes into a 4096-byte accumulator and returns a
        /// copy trimmed to the bytes received. A read shorter than 1024 bytes is taken as the end
        /// of the message, and so is a read of 0 at end of stream.
        /// </summary>
        public byte[] ReadMessage(SslStream sslStream)
        {
            // Read the message sent by the server.
            int maxResponseLength = 4096;
            int currentBufferLength = 1024;
            byte[] buffer = new byte[currentBufferLength];
            byte[] resBuffer = new byte[maxResponseLength];

            int currentLength = 0;

            StringBuilder messageData = new StringBuilder();
            int bytes = -1;
            do
            {
                bytes = sslStream.Read(buffer, 0, buffer.Length);

                if (bytes > 0)
                {
                    // The strict comparison caps a reply at 4095 bytes: after three full reads
                    // (3072 bytes), a fourth full read would reach 4096 and throw. A reply whose
                    // length is an exact multiple of 1024 leaves the loop waiting on another Read.
                    // That wait ends only at end of stream or at the stream's ReadTimeout.
                    if (currentLength + bytes < maxResponseLength)
                    {
                        Buffer.BlockCopy(buffer, 0, resBuffer, currentLength, bytes);
                        currentLength += bytes;
                        if (bytes < currentBufferLength) { break; }
                    }
                    else
                    {
                        if (flagLog)
                            Func.WriteLog(logPath + "\\IPPOS_Error" + DateTime.Now.ToString("_yyyyMMdd") + ".log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": " + string.Format("response size too long = {0}", currentLength + bytes)); // Log
                        throw new Exception(string.Format("response size too long = {0}", currentLength + bytes));
                     }
                }
                    

            } while (bytes != 0);

            byte[] result;
            result = new byte[currentLength];

            Buffer.BlockCopy(resBuffer, 0, result, 0, currentLength);
            resBuffer = null;

            if (flagLog)
            {
                // The trimmed reply is logged only after the whole read loop has finished.
                Func.WriteBytesToFile(CConst.GetWorkingFolder() + "\\ISO8583Res.log", result);
                Func.WriteLog(CConst.GetWorkingFolder() + "\\CardReqTime.log", DateTime.Now.ToString("HH:mm:ss:ffff"));   // ~ the end of ReadMessage for card res
            }
            return result;


        }

        public bool CheckCertName()
        {
            bool isMatch = false;
            string commonName = string.Empty;

            // Parses the pinned certificate text. The CN is then taken from its subject by
            // splitting on commas and equals signs.
            X509Certificate2 certFile = new X509Certificate2(System.Text.Encoding.ASCII.GetBytes(this.cert));

            if (cert == null)
            {
                isMatch = false;
            }

            if (certFile.Subject != null)
            {
                string[] values = certFile.Subject.Split(',');

                foreach (var value in values)
                {
                    var item = value.Split('=');

                    if (item[0].Trim().Equals("CN"))
                    {
                        // The last CN in the subject wins, and a value containing a comma or
                        // equals sign is cut at that character. For example, the subject
                        // "CN=cardhost, O=Org" gives "cardhost".
                        commonName = item[1];
                    }

                }
            }

            // Exact, case-sensitive comparison with the untrimmed text of hostcertname.txt, so a
            // trailing newline or space in that file prevents a match.
            if (commonName == this.certName)
            {
                isMatch = true;
            }

            return isMatch;
        }
    }    
}
