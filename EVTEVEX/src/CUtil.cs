/*
 * Converts between the terminal's byte fields and .NET values: Latin-1 strings that map every byte
 * to one character, structs passed to Native, hex text, base64 images, SHA-256 digests and raw AES
 * blocks. Every method is static, and the class keeps no state. CipherSize gives the padded length
 * that AESEncrypt and AESDecrypt need, because both run without padding.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TORRIDOR.Cid;

namespace EVTEVEX
{
    /// <summary>Conversions between the terminal's fixed fields and .NET values.</summary>
    class CUtil
    {
        // one byte a character, so any byte the terminal sends reads back unchanged
        private static readonly Encoding SingleByte = Encoding.GetEncoding("iso-8859-1");

        public static byte[] GetBytes(string text)
        {
            // A null string gives an empty array instead of failing.
            return SingleByte.GetBytes(text ?? "");
        }

        public static string GetStr(byte[] field)
        {
            if (field == null) return "";
            // Fields are zero-filled, so the text ends at the first zero byte. With no zero byte
            // the whole array is text, and a leading zero gives "".
            int end = Array.IndexOf(field, (byte)0);
            return SingleByte.GetString(field, 0, end < 0 ? field.Length : end);
        }

        public static byte[] StructToByte(object any)
        {
            return Native.StructToByte(any);
        }

        public static object ByteToStruct(byte[] data, Type any)
        {
            return Native.ByteToStruct(data, any);
        }

        public static byte[] Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(data);
        }

        public static byte[] HexToByteArray(string hex)
        {
            // Two hex digits make one byte, so "0AFF" gives {0x0A, 0xFF}. With an odd length the
            // last digit is ignored.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>The QR service's qr_image (a base64 picture) as the image bytes.</summary>
        public static byte[] String2Image(string image)
        {
            return Convert.FromBase64String(image);
        }

        /// <summary>The size of size bytes rounded up to whole AES blocks.</summary>
        public static int CipherSize(int size)
        {
            // Integer division rounds up: 17 gives 32, 16 stays 16 and 0 gives 0.
            return (size + 15) / 16 * 16;
        }

        public static byte[] AESEncrypt(byte[] block, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                // With no padding, the input length must be a whole number of 16-byte blocks,
                // which CipherSize supplies. The key must be 16, 24 or 32 bytes long.
                aes.Padding = PaddingMode.None;
                return aes.CreateEncryptor(key, null).TransformFinalBlock(block, 0, block.Length);
            }
        }

        public static byte[] AESDecrypt(byte[] block, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                return aes.CreateDecryptor(key, null).TransformFinalBlock(block, 0, block.Length);
            }
        }
    }
}
