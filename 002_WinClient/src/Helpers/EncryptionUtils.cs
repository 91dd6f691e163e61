using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WinClient.Common;

namespace WinClient.Helpers {
    public static class EncryptionUtils {
        /// <summary>
        /// The push channel of a user: the username encrypted with AES (CBC, PKCS7) under the
        /// channel key and vector, as lower-case hex.
        /// </summary>
        public static string GetChannelName(string username) {
            if (string.IsNullOrEmpty(username)) {
                return null;
            }

            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Encoding.UTF8.GetBytes(Constants.SERENITY_CHANNEL_NAME_ENCRYPTION_CYPHER_KEY);
            aes.IV = Encoding.UTF8.GetBytes(Constants.SERENITY_CHANNEL_NAME_ENCRYPTION_VECTOR);

            using var encryptor = aes.CreateEncryptor();
            var plain = Encoding.UTF8.GetBytes(username);
            var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            return string.Concat(cipher.Select(b => b.ToString("x2")));
        }
    }
}
