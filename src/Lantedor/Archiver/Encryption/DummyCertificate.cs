/*
 * Implements ICertificate without any cryptography: Encrypt and Decrypt hand back the input array
 * itself, while the name, thumbprint and location are fixed values.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Lantedor.VideoSurveillance.Common.Crypto;

namespace Lantedor.Archiver.Encryption;
public class DummyCertificate : ICertificate { 
    public string Name {
        get {
            return "DummyCertificate";
        }
    }

    public string Thumbprint {
        get {
            return "";
        }
    }

    public X509Certificate2 RealCertificate {
        get {
            return null;
        }
    }

    public StoreLocation Location {
        get {
            return StoreLocation.CurrentUser;
        }
    }

    public byte[] Decrypt(byte[] encryptedBytes, bool useOaep = true) {
        // Returns the same array object, so later changes by the caller show in both.
        return encryptedBytes; 
    }

    public ISecureMemory DecryptUsingSecureMemory(byte[] encryptedBytes, bool useOaep = true) {
        // Secure-memory decryption is not offered and always throws.
        throw new NotSupportedException();
    }

    public byte[] Encrypt(byte[] bytes, bool useOaep = true) {
        return bytes;
    }
}
