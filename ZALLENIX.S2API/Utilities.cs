/*
 * Turns serializable objects into BinaryFormatter bytes and back, and AES-encrypts bytes with a
 * key and IV the caller supplies. The connection manager uses all three in the credential handoff.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

namespace ZALLENIX
{
    /// <summary>
    /// Byte conversions and encryption for the records sent over the video system's message channel.
    /// </summary>
    public static class Utilities
    {
        public static byte[] ObjectToByteArray(object obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public static object ByteArrayToObject(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>
        /// Aes.Create defaults to CBC with PKCS7 padding, so the output grows to the next multiple
        /// of 16 bytes: 100 bytes give 112, and 32 bytes give 48.
        /// </summary>
        public static byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(key, iv))
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
