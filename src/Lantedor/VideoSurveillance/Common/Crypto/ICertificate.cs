/*
 * Certificate over key bytes. Encrypt and Decrypt take a useOaep flag, and
 * DecryptUsingSecureMemory returns the plain bytes as ISecureMemory instead of an array.
 */
using System.Security.Cryptography.X509Certificates;

namespace Lantedor.VideoSurveillance.Common.Crypto
{
    /// <summary>
    /// Certificate that encrypts and decrypts keys.
    /// </summary>
    public interface ICertificate
    {
        string Name { get; }

        string Thumbprint { get; }

        X509Certificate2 RealCertificate { get; }

        StoreLocation Location { get; }

        byte[] Decrypt(byte[] encryptedBytes, bool useOaep);

        ISecureMemory DecryptUsingSecureMemory(byte[] encryptedBytes, bool useOaep);

        byte[] Encrypt(byte[] bytes, bool useOaep);
    }
}
