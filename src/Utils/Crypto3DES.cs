/*
 * Triple-DES encrypts text under a passphrase-derived key, in ECB mode with PKCS7 padding, and
 * returns the result as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Utils
{
    public class Crypto3DES
    {
        private byte[] key_;

        public Crypto3DES(String key)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(key));

            key_ = new byte[24];
            hash.CopyTo(key_, 0);
            // MD5 yields 16 bytes, and repeating its first 8 fills the 24-byte key as K1, K2, K1.
            Array.Copy(hash, 0, key_, 16, 8);
        }

        public String Encrypt3DES(String text)
        {
            using (TripleDES des = TripleDES.Create())
            {
                des.Key = key_;
                return Convert.ToBase64String(des.EncryptEcb(Encoding.UTF8.GetBytes(text), PaddingMode.PKCS7));
            }
        }
    }
}
