// Stand-in for the NamedPipeWrapper library (not served by NuGet): frames of a 4-byte length and a
// BinaryFormatter payload over a byte-mode pipe, as Mono has no message-mode pipes.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace NamedPipeWrapper
{
    internal static class PipeStreamFormatter
    {
        public static void Write(Stream stream, object message)
        {
            using (var buffer = new MemoryStream())
            {
                new BinaryFormatter().Serialize(buffer, message);
                stream.Write(BitConverter.GetBytes((int)buffer.Length), 0, 4);
                stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Returns false when the other end has closed the pipe.
        /// </summary>
        public static bool TryRead<T>(Stream stream, out T message)
        {
            message = default;
            var length = ReadExactly(stream, 4);
            if (length == null)
            {
                return false;
            }

            var payload = ReadExactly(stream, BitConverter.ToInt32(length, 0));
            if (payload == null)
            {
                return false;
            }

            message = (T)new BinaryFormatter().Deserialize(new MemoryStream(payload));
            return true;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(data, read, count - read)) <= 0)
                {
                    return null;
                }
            }

            return data;
        }
    }
}
