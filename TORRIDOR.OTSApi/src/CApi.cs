/*
 * Sends JSON requests over HTTP POST to a shared base URL and turns every outcome into a Result.
 * It also holds the AES, RSA and SHA-1 helpers that the CEncrypter classes combine to build
 * secured payloads. The header-based SendRequest picks its endpoint from Header.PV and hands the
 * server's reply headers back through its ref parameter. The Win32 overload serializes a request
 * object and unpacks a WebResult from the response body. Both catch every exception and return it
 * as a Result with a numeric code, so callers check retType rather than catching.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace TORRIDOR.OTSApi
{
    public class CApi
    {
        /// <summary>
        /// Base URL for every request. It is public and mutable, and SendRequest appends a trailing
        /// slash to it in place when one is missing, so the endpoint paths below are joined without
        /// a leading slash.
        /// </summary>
        public static string gUrlOts = "http://192.168.71.188:8087/";
        /// <summary>
        /// RSA public key in the XML form read by RSACryptoServiceProvider.FromXmlString. The
        /// CEncrypter classes pass it to Encrypt2 to wrap each per-request session key.
        /// </summary>
        public static string gPbKA = "<RSAKeyValue><Modulus>n0GT9szLkGl6" +
                                     "ST349vqiMqXnYOv0S64FKmtecYFxztDHy89baEezBNtefeHGLKtFC" +
                                     "WehshLoqd/ClYb0zm/A2Jhbxc6+nHeJCw3jLsh9qJsgyg2qYcTYxU" +
                                     "EA3UCOIz0uHu6BRB+ZQpASAn1jN1OFAQeP3CaIEy2+QxWZHKPHkNE" +
                                     "=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public static string gAppTitle = "Most Money";

        /// <summary>
        /// Posts pJsonReq as UTF-8 to an endpoint chosen by pHeader.PV. For example, "01" goes to
        /// api/mmm/POSTTran, while "02" with TT "1219" goes to api/mapi/TT1219. Any PV other than
        /// "01", "02" or "03" goes to the connection-check path. On HTTP 200, RS is converted by
        /// Func.ToInt into retType and the raw body becomes retDesc. pTimeOut is in milliseconds;
        /// zero or a negative value keeps the HttpWebRequest defaults.
        /// </summary>
        public static Result SendRequest(ref Header pHeader, string pJsonReq, int pTimeOut = 0)
        {
            Result retVal = new Result();
            string resData = "";
            // This is a process-wide ServicePointManager setting, not a per-request one, and it is
            // reapplied on every call.
            ServicePointManager.DefaultConnectionLimit = 10;
            try
            {
                byte[] arrData = Encoding.UTF8.GetBytes(pJsonReq);
                if (!gUrlOts.EndsWith("/")) gUrlOts += "/";

                System.Net.HttpWebRequest wRequest;
                if (pHeader.PV.Equals("01")) wRequest = (HttpWebRequest) WebRequest.Create(gUrlOts + "api/mmm/POSTTran");
                else if (pHeader.PV.Equals("02")) wRequest = (HttpWebRequest)WebRequest.Create(gUrlOts + "api/mapi/TT" + pHeader.TT);
                else if (pHeader.PV.Equals("03")) wRequest = (HttpWebRequest)WebRequest.Create(gUrlOts + "api/bumm/TT" + pHeader.TT);
                else wRequest = (HttpWebRequest)WebRequest.Create(gUrlOts + "api/mmm/CheckCon");
                wRequest.Credentials = CredentialCache.DefaultCredentials;
                wRequest.Method = "POST";
                wRequest.ContentType = "application/json; charset=utf-8";
                // ContentLength must be the UTF-8 byte count, which exceeds pJsonReq.Length
                // whenever the JSON contains non-ASCII text such as Cyrillic.
                wRequest.ContentLength = arrData.Length;
                wRequest.KeepAlive = false;
                wRequest.UseDefaultCredentials = true;
                // The three values travel as custom HTTP headers, and the 200 branch reads the
                // same three names back from the response.
                wRequest.Headers.Add("PV", pHeader.PV);
                wRequest.Headers.Add("TT", pHeader.TT);
                wRequest.Headers.Add("RS", pHeader.RS);
                if (pTimeOut > 0)
                {
                    wRequest.Timeout = pTimeOut;
                    wRequest.ReadWriteTimeout = pTimeOut;
                }

                // The request stream is written and closed before GetResponse, so all
                // ContentLength bytes have been sent when the response is awaited.
                System.IO.Stream stream = wRequest.GetRequestStream();
                stream.Write(arrData, 0, arrData.Length);
                stream.Flush(); stream.Close();

                // GetResponse throws WebException for 4xx and 5xx statuses. The switch below
                // therefore sees only non-error statuses; error statuses are handled in the
                // WebException catch.
                System.Net.HttpWebResponse wResponse = (HttpWebResponse) wRequest.GetResponse();
                using (System.IO.StreamReader reader = new System.IO.StreamReader(wResponse.GetResponseStream(), Encoding.UTF8))
                {
                    resData = reader.ReadToEnd();
                }

                switch (wResponse.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // Replaces the caller's Header through the ref parameter. A response
                        // header that is absent leaves the matching property null, because the
                        // WebHeaderCollection indexer returns null for a missing name.
                        pHeader = new Header { PV = wResponse.Headers["PV"], TT = wResponse.Headers["TT"], RS = wResponse.Headers["RS"] };
                        retVal = new Result(Func.ToInt(pHeader.RS), resData);
                        break;
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.GatewayTimeout:
                        retVal = new Result(102, GetConnectionFailedMessage(102));
                        break;
                    default:
                        // Any other non-error status keeps the HTTP code as retType, the status
                        // text as retDesc and the raw body as retData.
                        retVal = new Result((int)wResponse.StatusCode, wResponse.StatusDescription, resData);
                        break;
                }
                wResponse.Close();
            }
            catch (WebException we)
            {
                // A timeout status carried on an error response ends as 102. So does a
                // WebException with no response at all, such as a refused connection, a name
                // lookup failure or a client-side timeout, which falls through to the last line of
                // this catch.
                if (we.Response is HttpWebResponse wRes && (wRes.StatusCode == HttpStatusCode.RequestTimeout || wRes.StatusCode == HttpStatusCode.GatewayTimeout))
                    return new Result(102, GetConnectionFailedMessage(102));
                if (we.Response != null)
                {
                    // Any other error response returns its body text as retDesc under code 7000,
                    // and the HTTP status is not kept.
                    var reader = new System.IO.StreamReader(we.Response.GetResponseStream());
                    if (reader == null) {
                        return new Result(101, GetConnectionFailedMessage(101));
                    }
                    string er = reader.ReadToEnd();
                    reader.Close();
                    return new Result(7000, er);
                }
				retVal = new Result(102, GetConnectionFailedMessage(102));
            }
            catch (Exception ex)
            {
                // Non-web failures become code 37000 with the exception message appended to a
                // fixed prefix; this includes a null pHeader, a null PV or a null pJsonReq. The
                // full exception text goes to a log file under C:\ whose name carries a _yyyyMMdd
                // suffix, giving one file per day.
                retVal = new Result(37000, "TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + ex.Message);
                Func.WriteLog(@"C:\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", ex.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Serializes pReq to indented JSON, omitting null properties, and posts it to the fixed
        /// api/win32/Win32Execute path without PV, TT or RS headers. On HTTP 200 the body is read
        /// as a WebResult and copied field by field into a Result, the same mapping Convert2Result
        /// performs. Timeout and error handling match the header overload.
        /// </summary>
        public static Result SendRequest(Win32.Request pReq, int pTimeOut = 0)
        {
            Result retVal = new Result();

            try
            {
                string jsonReq = JsonConvert.SerializeObject(pReq, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                byte[] arrData = Encoding.UTF8.GetBytes(jsonReq);
                if (!gUrlOts.EndsWith("/")) gUrlOts += "/";

                System.Net.HttpWebRequest wRequest;
                wRequest = (HttpWebRequest)WebRequest.Create(gUrlOts + "api/win32/Win32Execute");
                wRequest.Method = "POST";
                
                wRequest.ContentType = "application/json; charset=utf-8";
                wRequest.Accept = "application/json";
                wRequest.Headers.Add("Accept-Charset", "utf-8");
                wRequest.ContentLength = arrData.Length;
                wRequest.KeepAlive = false;
                wRequest.UseDefaultCredentials = true;
                if (pTimeOut > 0)
                {
                    wRequest.Timeout = pTimeOut;
                    wRequest.ReadWriteTimeout = pTimeOut;
                }

                System.IO.Stream stream = wRequest.GetRequestStream();
                stream.Write(arrData, 0, arrData.Length);
                stream.Flush(); stream.Close();

                System.Net.HttpWebResponse wResponse = (HttpWebResponse)wRequest.GetResponse();

                string resData = "";
                using (System.IO.StreamReader reader = new System.IO.StreamReader(wResponse.GetResponseStream(), Encoding.UTF8))
                {
                    resData = reader.ReadToEnd();
                }

                switch (wResponse.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // An empty body deserializes to null, so the field copy below throws and
                        // the call ends in the general catch with code 37000.
                        var wRes = JsonConvert.DeserializeObject<WebResult>(resData, new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });

                        retVal = new Result
                        {
                            retType = wRes.retType, 
                            retDesc = wRes.retDesc, 
                            retData = wRes.retData, 
                            retParams = wRes.retParams, 
                            affectedRows = wRes.affectedRows
                        };
                        break;
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.GatewayTimeout:
                        retVal = new Result(102, GetConnectionFailedMessage(102));
                        break;
                    default:
                        retVal = new Result((int)wResponse.StatusCode, wResponse.StatusDescription, resData);
                        break;
                }
            }
            catch (WebException we)
            {
                if (we.Response is HttpWebResponse wRes && (wRes.StatusCode == HttpStatusCode.RequestTimeout || wRes.StatusCode == HttpStatusCode.GatewayTimeout))
                    return new Result(102, GetConnectionFailedMessage(102));
                if (we.Response != null)
                {
                    var reader = new System.IO.StreamReader(we.Response.GetResponseStream());
                    if (reader == null) {
                        return new Result(101, GetConnectionFailedMessage(101));
                    }
                    string er = reader.ReadToEnd();
                    reader.Close();
                    return new Result(7000, er);
                }
                retVal = new Result(102, GetConnectionFailedMessage(102));
            }
            catch (Exception ex)
            {
                retVal = new Result(37000, "TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + ex.Message);
                Func.WriteLog(@"C:\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", ex.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Maps the two connection codes used by SendRequest to fixed user-facing messages; any
        /// other code yields an empty string.
        /// </summary>
        private static string GetConnectionFailedMessage(int resCode)
        {
            string res = "";
            switch (resCode)
            {
                case 101:
                    res = "WebOTS cервертэй холболт тасарсан байна! Түр хүлээгээд дахин хийнэ үү.";
                    break;
                case 102:
                    res = "WebOTS гүйлгээ хийхэд алдаа гарлаа. Үйлчилгээний төвд хандана уу.";
                    break;
                default:
                    break;
            }
            return res;
        }

        #region "Encrypt/Decrypt"
        /// <summary>
        /// AES in CBC mode with PKCS7 padding, using a fixed 16-byte IV shared with Decrypt1 and a
        /// key built from the first 16 characters of key. The key must be ASCII so that its UTF-8
        /// form is exactly 16 bytes, which is a 128-bit AES key. A null key throws here and is not
        /// caught.
        /// </summary>
        public static byte[] Encrypt1(byte[] data, string key)
        {
            // Appending 16 spaces guarantees at least 16 characters before Func.SubStr(key, 0,
            // 16). For example, "abc" is turned into "abc" followed by 16 spaces before that call.
            if (key.Length < 16)
                key += "                ";
            key = Func.SubStr(key, 0, 16);
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] encrypted = null;
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] IV = new byte[] { 0xA1, 0xE2, 0xD5, 0xFE, 0xDA, 0x52, 0x0A, 0x8F, 0x8A, 0x19, 0xAA, 0xBB, 0x0A, 0xD0, 0x55, 0xAC };
                AesCryptoServiceProvider aesCrypto = new AesCryptoServiceProvider() { Mode = System.Security.Cryptography.CipherMode.CBC, Padding = System.Security.Cryptography.PaddingMode.PKCS7 };
                ICryptoTransform encTransform = aesCrypto.CreateEncryptor(keyBytes, IV);
                CryptoStream encryptStream = new CryptoStream(ms, encTransform, CryptoStreamMode.Write);
                encryptStream.Write(data, 0, data.Length);
                // FlushFinalBlock writes the last padded block, without which the output would
                // lose its final block. With PKCS7 the output length is the input length rounded
                // up to the next multiple of 16, so 40 bytes in give 48 out and 48 bytes in give
                // 64.
                encryptStream.FlushFinalBlock();
                encryptStream.Close();
                encrypted = ms.ToArray();
            }
            return encrypted;
        }

        /// <summary>
        /// Reverses Encrypt1 using the same key handling and IV. RijndaelManaged keeps its default
        /// 128-bit block, which matches AES, so it reads Encrypt1's output. A wrong key or
        /// corrupted data can make FlushFinalBlock throw a CryptographicException over invalid
        /// padding.
        /// </summary>
        private static byte[] Decrypt1(byte[] data, string key)
        {
            //create Rijndael class to perform the encryption decryption...
            if (key.Length < 16)
                key += "                ";
            key = Func.SubStr(key, 0, 16);
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] decrypted = null;
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] IV = new byte[] { 0xA1, 0xE2, 0xD5, 0xFE, 0xDA, 0x52, 0x0A, 0x8F, 0x8A, 0x19, 0xAA, 0xBB, 0x0A, 0xD0, 0x55, 0xAC };
                RijndaelManaged RMCrypto = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
                ICryptoTransform decTransform = RMCrypto.CreateDecryptor(keyBytes, IV);
                CryptoStream decryptStream = new CryptoStream(ms, decTransform, CryptoStreamMode.Write);
                decryptStream.Write(data, 0, data.Length);
                decryptStream.FlushFinalBlock();
                decryptStream.Close();
                decrypted = ms.ToArray();
            }

            return decrypted;
        }

        /// <summary>
        /// RSA-encrypts k with the public key given as XML. Passing false selects PKCS#1 v1.5
        /// padding, which limits k to the modulus length minus 11 bytes; the 16-byte session keys
        /// sent by CEncrypter sit well inside that limit.
        /// </summary>
        internal static byte[] Encrypt2(byte[] k, string key)
        {
            RSACryptoServiceProvider crypto = new RSACryptoServiceProvider();
            crypto.FromXmlString(key);
            return crypto.Encrypt(k, false);
        }

        /// <summary>
        /// Needs XML that includes the private key parameters, and uses the same PKCS#1 v1.5
        /// padding as Encrypt2.
        /// </summary>
        private static byte[] Decrypt2(byte[] k, string privatekey)
        {
            RSACryptoServiceProvider crypto = new RSACryptoServiceProvider(new CspParameters());
            crypto.FromXmlString(privatekey);
            return crypto.Decrypt(k, false);
        }

        /// <summary>
        /// Signs the SHA-1 digest of data, so rsa must hold the private key. Verify recomputes the
        /// digest from data and checks it against sign using only the public part.
        /// </summary>
        private static byte[] Sign(byte[] data, RSACryptoServiceProvider rsa)
        {
            var sha1 = new SHA1CryptoServiceProvider();
            byte[] hash = sha1.ComputeHash(data);
            return rsa.SignHash(hash, "SHA1");
        }

        private static bool Verify(byte[] data, byte[] sign, RSACryptoServiceProvider rsa)
        {
            var sha1 = new SHA1CryptoServiceProvider();
            byte[] hash = sha1.ComputeHash(data);
            return rsa.VerifyHash(hash, "SHA1", sign);
        }

        /// <summary>
        /// Unkeyed SHA-1 digest, always 20 bytes. CEncrypter sends it in Base64 as SG, computed
        /// over the plaintext JSON before encryption.
        /// </summary>
        internal static byte[] Hash(byte[] data)
        {
            var sha1 = new SHA1CryptoServiceProvider();
            return sha1.ComputeHash(data);
        }
        #endregion

        #region "Конвертер"
        /// <summary>
        /// Builds one column per public instance property of T and one row per item.
        /// Nullable&lt;X&gt; properties are unwrapped to X, because a DataTable column cannot be
        /// typed as Nullable. The table is named after T's short type name, and an empty list
        /// yields the columns with no rows.
        /// </summary>
        public static DataTable ToDataTable<T>(List<T> items)
        {
            DataTable dataTable = new DataTable(typeof(T).Name);
            //Get all the properties
            PropertyInfo[] Props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo prop in Props)
            {
                //Defining type of data column gives proper data table 
                var type = (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>) ? Nullable.GetUnderlyingType(prop.PropertyType) : prop.PropertyType);
                //Setting column names as Property names
                dataTable.Columns.Add(prop.Name, type);
            }
            foreach (T item in items)
            {
                // Values line up with the columns because both loops walk the same Props array in
                // the same order.
                var values = new object[Props.Length];
                for (int i = 0; i < Props.Length; i++)
                {
                    //inserting property values to datatable rows
                    values[i] = Props[i].GetValue(item, null);
                }
                dataTable.Rows.Add(values);
            }
            return dataTable;
        }

        /// <summary>
        /// Parses pJson as BUMM.TT1219Res and builds one DataTable per responseData entry, named by
        /// that entry's paramName. Two entries with the same paramName make DataSet.Tables.Add
        /// throw a DuplicateNameException.
        /// </summary>
        private void Deserialize(string pJson)
        {
            var response = JsonConvert.DeserializeObject<BUMM.TT1219Res>(pJson, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            DataSet ds = new DataSet();
            for (int i = 0; i < response.responseData.Count; i++)
            {
                var table = ToDataTable<BUMM.ParamData>(response.responseData[i].paramData);
                table.TableName = response.responseData[i].paramName;
                ds.Tables.Add(table);
            }
        }

        /// <summary>
        /// Copies the five WebResult fields into a new Result; a null p throws.
        /// </summary>
        public static Result Convert2Result(WebResult p)
        {
            return new Result
            {
                retType = p.retType,
                retDesc = p.retDesc,
                retData = p.retData,
                retParams = p.retParams,
                affectedRows = p.affectedRows
            };
        }

        #endregion
    }

    /// <summary>
    /// PV, TT and RS are sent as HTTP headers by SendRequest and replaced from the response on HTTP
    /// 200; PV alone selects the endpoint.
    /// </summary>
    [Serializable]
    public class Header
    {
        public string PV { get; set; }
        public string TT { get; set; }
        public string RS { get; set; }
    }

    /// <summary>
    /// retType holds the outcome code: RS or the WebResult value on success, the HTTP status for
    /// other non-error replies, or 102, 7000 or 37000 on failure.
    /// </summary>
    [Serializable]
    public class Result
    {
        public int retType;
        public string retDesc;
        public object retData;
        public object[] retParams;
        public int affectedRows;

        public Result() { }

        public Result(int retType, string retDesc)
        {
            this.retType = retType;
            this.retDesc = retDesc;
        }

        public Result(int retType, string retDesc, object retData)
        {
            this.retType = retType;
            this.retDesc = retDesc;
            this.retData = retData;
        }
    }

    /// <summary>
    /// Deserialization target for Win32 responses. Json.NET creates it through the parameterless
    /// constructor and fills its public fields by name.
    /// </summary>
    [Serializable]
    public class WebResult
    {
        public int retType;
        public string retDesc;
        public object retData;
        public object[] retParams;
        public int affectedRows;

        public WebResult() { }
    }
}
