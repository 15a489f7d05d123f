using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Lantedor.VideoSurveillance.Common.Crypto
{
    /// <summary>
    /// Encrypts data in one AES layer for each certificate, so that only all the certificates together can decrypt it.
    /// Decryption takes the certificates in reverse order.
    /// </summary>
    public class ChainEncryption
    {
        private readonly int m_keySize;

        public ChainEncryption(int keySize)
        {
            m_keySize = keySize;
        }

        /// <summary>
        /// Key and IV of each layer, encrypted with the certificate of that layer, in the order of the certificates.
        /// </summary>
        public List<byte[]> DecryptionKeys { get; } = new List<byte[]>();

        /// <summary>
        /// Encrypt the data with a fresh key and IV for each certificate, in the order given.
        /// </summary>
        public byte[] Encrypt(byte[] data, List<ICertificate> certificates, bool useOaep)
        {
            var bytes = data;

            foreach (var certificate in certificates)
            {
                using (var aes = new AesManaged { KeySize = m_keySize })
                {
                    aes.GenerateKey();
                    aes.GenerateIV();

                    using (var encryptor = aes.CreateEncryptor())
                    {
                        bytes = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                    }

                    DecryptionKeys.Add(certificate.Encrypt(aes.Key.Concat(aes.IV).ToArray(), useOaep));
                }
            }

            return bytes;
        }
    }
}
