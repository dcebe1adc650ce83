using System;
using System.Security.Cryptography;
using System.Text;

namespace MainAgent.SQLiteDBAccessLayer
{
    class EncryptUtils
    {
        private static string _key = "<ENCRYPTION_KEY>";

        public static string Encrypt(string data)
        {
            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider
            {
                Key = UTF8Encoding.UTF8.GetBytes(_key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform transform = tripleDes.CreateEncryptor();
            byte[] bytes = ASCIIEncoding.ASCII.GetBytes(data);
            byte[] results = transform.TransformFinalBlock(bytes, 0, bytes.Length);

            return Convert.ToBase64String(results);
        }

        public static string Decrypt(string data)
        {
            var cipherText = data.Replace(" ", "+");
            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider
            {
                Key = UTF8Encoding.UTF8.GetBytes(_key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform transform = tripleDes.CreateDecryptor();
            byte[] bytes = Convert.FromBase64String(cipherText);
            byte[] results = transform.TransformFinalBlock(bytes, 0, bytes.Length);
            return UTF8Encoding.UTF8.GetString(results);
        }
    }
}
