/*
 * Builds the login, sell and refund payloads with one scheme. Routing fields are copied in clear
 * onto RequestData, and the sensitive fields are serialized to compact JSON with nulls dropped.
 * That JSON is AES-encrypted under a session key from NewSessionKey, the key is RSA-wrapped with
 * CApi.gPbKA, and a SHA-1 digest of the JSON is added. Each call draws its own key. The three
 * methods differ only in which fields they copy to each side.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace TORRIDOR.OTSApi.MMM
{
    public class CEncrypter
    {
        /// <summary>
        /// Нэвтрэх
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        internal static RequestData EncryptLogin(RequestLogin p)
        {
            RequestData data = new RequestData()
            {
                TC = p.TC,
                TD = p.TD,
                CH = p.CH,
                LN = p.LN,
                RS0 = p.RS0,
                RS1 = p.RS1,
                RS2 = p.RS2
            };

            // SD and SG are both computed from this one string, so the digest matches the
            // decrypted plaintext byte for byte. NullValueHandling.Ignore keeps unset fields out
            // of both.
            string JsonStr = JsonConvert.SerializeObject(new SecureData
            {
                TR = p.TR,
                MI = p.MI,
                TN = p.TN,
                LW = p.LW,
                PIN = p.PIN
            }, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            // The same key string feeds both Encrypt1 and Encrypt2, so whoever unwraps EK gets
            // exactly the key that encrypted SD.
            string key = NewSessionKey();

            data.SD = System.Convert.ToBase64String(CApi.Encrypt1(Encoding.UTF8.GetBytes(JsonStr), key));
            // ASCII is enough here because Base64 text uses only ASCII characters.
            data.EK = System.Convert.ToBase64String(CApi.Encrypt2(Encoding.ASCII.GetBytes(key), CApi.gPbKA));
            data.SG = System.Convert.ToBase64String(CApi.Hash(Encoding.UTF8.GetBytes(JsonStr)));
            return data;
        }

        /// <summary>
        /// Зарах
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        internal static RequestData EncryptSell(RequestSell p)
        {
            // Sell and refund send CY and DS in clear where login sends LN instead.
            RequestData data = new RequestData()
            {
                TC = p.TC,
                TD = p.TD,
                CH = p.CH,
                CY = p.CY,
                DS = p.DS,
                RS0 = p.RS0,
                RS1 = p.RS1,
                RS2 = p.RS2
            };

            // Unlike login, the secured part carries CI, TA and TAN, and it has no LW.
            string JsonStr = JsonConvert.SerializeObject(new SecureData
            {
                CI = p.CI,
                TR = p.TR,
                TA = p.TA,
                MI = p.MI,
                TN = p.TN,
                PIN = p.PIN,
                TAN = p.TAN
            }, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            string key = NewSessionKey();

            data.SD = System.Convert.ToBase64String(CApi.Encrypt1(Encoding.UTF8.GetBytes(JsonStr), key));
            data.EK = System.Convert.ToBase64String(CApi.Encrypt2(Encoding.ASCII.GetBytes(key), CApi.gPbKA));
            data.SG = System.Convert.ToBase64String(CApi.Hash(Encoding.UTF8.GetBytes(JsonStr)));
            return data;
        }

        /// <summary>
        /// Буцаах
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        internal static RequestData EncryptRefund(RequestRefund p)
        {
            // Refund copies the same clear fields as sell.
            RequestData data = new RequestData()
            {
                TC = p.TC,
                TD = p.TD,
                CH = p.CH,
                CY = p.CY,
                DS = p.DS,
                RS0 = p.RS0,
                RS1 = p.RS1,
                RS2 = p.RS2
            };

            // The secured part matches sell's except that TAN is left out.
            string JsonStr = JsonConvert.SerializeObject(new SecureData
            {
                CI = p.CI,
                TR = p.TR,
                TA = p.TA,
                MI = p.MI,
                TN = p.TN,
                PIN = p.PIN
            }, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            string key = NewSessionKey();

            data.SD = System.Convert.ToBase64String(CApi.Encrypt1(Encoding.UTF8.GetBytes(JsonStr), key));
            data.EK = System.Convert.ToBase64String(CApi.Encrypt2(Encoding.ASCII.GetBytes(key), CApi.gPbKA));
            data.SG = System.Convert.ToBase64String(CApi.Hash(Encoding.UTF8.GetBytes(JsonStr)));
            return data;
        }

        /// <summary>
        /// 12 random bytes give a 16-character Base64 string, exactly the key length Encrypt1 uses,
        /// so the key is used as is.
        /// </summary>
        private static string NewSessionKey()
        {
            byte[] buf = new byte[12];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(buf);
            }
            return System.Convert.ToBase64String(buf);
        }
    }
}
