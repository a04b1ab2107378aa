/*
 * Encrypts and decrypts text with AES and computes keyed HMAC-SHA256 digests. EncryptText returns
 * Base64 of a random 16-byte IV followed by the ciphertext. DecryptText expects exactly that
 * layout and derives the same key through GetKeyBytes, so each can read only the other's output.
 * ComputeHmac does not use that key and takes its own secret.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace App.Geometry
{
    internal static class AesCrypto
    {
        /// <summary>
        /// คีย์ AES จาก secret สองส่วนต่อกัน (UTF-8)
        /// </summary>
        private static byte[] GetKeyBytes()
        {
            // The key is the SHA-256 of the UTF-8 bytes of both parts joined in this order, since
            // AES takes a 32-byte key. Changing either part makes existing ciphertext unreadable.
            string masterSecret = "CUBLK_AES_MASTER_2026_V4_SecretKey_K8m2Xp9L";
            string pepperPart = "CUBLK_FIXED_PEPPER_V4_Do_Not_Share_2026";

            string secret = masterSecret + pepperPart;
            return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret));
        }

        public static string EncryptText(string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = GetKeyBytes();
                // A fresh random IV on each call means the same text encrypts to different output
                // each time; the IV travels with the ciphertext, so decryption needs no other
                // state.
                aes.GenerateIV();

                using (var ms = new System.IO.MemoryStream())
                {
                    // เขียน IV ไว้ข้างหน้า (16 byte)
                    ms.Write(aes.IV, 0, aes.IV.Length);

                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var sw = new System.IO.StreamWriter(cs, System.Text.Encoding.UTF8))
                    {
                        sw.Write(plainText);
                    }

                    // The array is read only after the writer and CryptoStream are disposed,
                    // because disposal flushes the final padded block. ToArray still works on the
                    // MemoryStream after the CryptoStream closes it.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string DecryptText(string cipherTextBase64)
        {
            // Invalid Base64 throws FormatException here, and input shorter than 16 bytes fails at
            // the IV copy below.
            var cipherBytes = Convert.FromBase64String(cipherTextBase64);

            using (var aes = Aes.Create())
            {
                aes.Key = GetKeyBytes();

                // ดึง IV (16 byte แรก)
                var iv = new byte[16];
                Array.Copy(cipherBytes, 0, iv, 0, 16);
                aes.IV = iv;

                // The ciphertext stream starts after the IV at offset 16. A wrong key or altered
                // bytes usually surface as a CryptographicException from the padding check during
                // ReadToEnd.
                using (var ms = new System.IO.MemoryStream(cipherBytes, 16, cipherBytes.Length - 16))
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var sr = new System.IO.StreamReader(cs, System.Text.Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static string ComputeHmac(string text, string secret)
        {
            // Both key and text are UTF-8 encoded, and the 32-byte digest comes back as a
            // 44-character Base64 string.
            using (var hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secret)))
            {
                return Convert.ToBase64String(
                    hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))
                );
            }
        }
    }
}
