/*
 * Builds a login payload by splitting the request into clear fields and a secured part. The
 * credentials and trace number are serialized to compact JSON with nulls dropped, then
 * AES-encrypted under a fresh random session key, and that key is RSA-encrypted with CApi.gPbKA.
 * SD, EK and SG carry, in Base64, the ciphertext, the wrapped key and a SHA-1 digest of the
 * plaintext JSON.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace TORRIDOR.OTSApi.MM
{
    public class CEncrypter
    {
        internal static RequestData EncryptLogin(Request pReq)
        {
            var data = new RequestData()
            {
                channel = pReq.channel,
                lang = pReq.lang,
                srcInstId = pReq.srcInstId,
                deviceAppVersion = pReq.deviceAppVersion,
                deviceImei = pReq.deviceImei,
                deviceIp = pReq.deviceIp,
                deviceMac = pReq.deviceMac,
                deviceName = pReq.deviceName,
                deviceOsVersion = pReq.deviceOsVersion,
                sessionType = pReq.sessionType
            };

            string JsonStr = JsonConvert.SerializeObject(new SecureData()
            {
                srcMsisdn = pReq.srcMsisdn,
                traceNo = pReq.traceNo,
                loginName = pReq.loginName,
                pass = pReq.pass,
                pin = pReq.pin,
                pinEnc = pReq.pinEnc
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
        /// 12 random bytes encode to exactly 16 Base64 characters with no padding. That matches the
        /// 16-character ASCII key Encrypt1 expects, so no space padding or trimming happens.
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
