using System;
using System.Security.Cryptography;

namespace WinClient.Common.Cryptography
{
    /// <summary>
    /// Random numbers from the system's cryptographic generator.
    /// </summary>
    public static class SecureRandom
    {
        /// <summary>
        /// Fills the buffer with random bytes.
        /// </summary>
        public static void Generate(byte[] buffer)
        {
            using var generator = new RNGCryptoServiceProvider();
            generator.GetBytes(buffer);
        }

        /// <summary>
        /// A number from min up to, but not including, max.
        /// </summary>
        public static int Generate(int min, int max)
        {
            var bytes = new byte[4];
            Generate(bytes);
            return (int)(min + (long)(BitConverter.ToUInt32(bytes, 0) % (uint)((long)max - min)));
        }
    }
}
