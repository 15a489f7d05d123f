/*
 * Wraps an X.509 certificate for public-key-only use under ICertificate: Encrypt applies the
 * certificate's RSA public key, while both decryption methods throw NotSupportedException, so
 * anything encrypted here cannot be decrypted through this class.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lantedor.VideoSurveillance.Common.Crypto;

namespace Lantedor.Archiver.Encryption
{
    /// <summary>
    /// Raw certificate with a public key only.
    /// </summary>
    internal class EncryptionOnlyCertificate : ICertificate
    {
        public X509Certificate2 RealCertificate { get; }
        public StoreLocation Location => StoreLocation.CurrentUser;
        /// <summary>
        /// Name is the simple name read from the subject, not the issuer, because the second
        /// argument is false.
        /// </summary>
        public string Name => RealCertificate.GetNameInfo(X509NameType.SimpleName, false);
        public string Thumbprint => RealCertificate.Thumbprint;

        public EncryptionOnlyCertificate(X509Certificate2 certificate)
        {
            Guard.ArgumentNotNull(certificate, "certificate");

            RealCertificate = certificate;
        }

        public ISecureMemory DecryptUsingSecureMemory(byte[] encryptedBytes, bool useOaep)
        {
            throw new NotSupportedException("Decryption should not take place for such encryption certificate usage");
        }

        public byte[] Decrypt(byte[] encryptedBytes, bool useOaep)
        {
            throw new NotSupportedException("Decryption should not take place for such encryption certificate usage");
        }

        public byte[] Encrypt(byte[] bytes, bool useOaep)
        {
            try
            {
                // useOaep selects OAEP padding when true and PKCS#1 v1.5 padding when false.
                return ((RSACryptoServiceProvider)RealCertificate.PublicKey.Key).Encrypt(bytes, useOaep);
            }
            catch (CryptographicException)
            {
                // A CryptographicException from encryption is rethrown as a plain Exception with
                // this message.
                throw new Exception("Certificate does not support RSA");
            }
        }
    }
}
