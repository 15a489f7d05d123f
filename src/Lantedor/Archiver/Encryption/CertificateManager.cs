using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Lantedor.Archiver.Encryption
{
    /// <summary>
    /// Helper provider for X.509 systems
    /// </summary>
    public class CertificateManager
    {
        /// <summary>
        /// Decryption as a byte array. No UTF-8 support in this call.
        /// </summary>
        public static byte[] DecryptAsBytes(byte[] bytes, X509Certificate2 certificate)
        {
            RSACryptoServiceProvider rsa = null;

            try
            {
                // Any failure reading or casting the private key, including a missing private key,
                // is reported with the same "does not support RSA" message.
                rsa = (RSACryptoServiceProvider)certificate.PrivateKey;
            }
            catch (Exception)
            {
                throw new Exception("Certificate does not support RSA");
            }

            // false selects PKCS#1 v1.5 padding rather than OAEP, so the input must have been
            // encrypted with v1.5 padding, as Encrypt below does.
            return rsa.Decrypt(bytes, false);
        }
        /// <summary>
        /// Decryption to string as part of the UTF-8 chain.
        /// </summary>
        public static string DecryptAsString(byte[] bytes, X509Certificate2 certificate)
        {
            return Encoding.UTF8.GetString(DecryptAsBytes(bytes, certificate));
        }
        /// <summary>
        /// Encryption with a public key
        /// </summary>
        public static byte[] Encrypt(byte[] bytes, X509Certificate2 certificate)
        {
            RSACryptoServiceProvider rsa = null;

            try
            {
                rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key;
            }
            catch (Exception)
            {
                throw new Exception("Certificate does not support RSA");
            }

            // With PKCS#1 v1.5 the input can be at most the key size minus 11 bytes, e.g. 2048-bit
            // key: 256 - 11 = 245 bytes.
            return rsa.Encrypt(bytes, false);
        }

        /// <summary>
        /// Encryption with a public key all thru the UTF-8 chain.
        /// </summary>
        public static byte[] Encrypt(string text, X509Certificate2 certificate)
        {
            return Encrypt(Encoding.UTF8.GetBytes(text), certificate);
        }

        /// <summary>
        /// Certificate to Guid conversion.
        /// </summary>
        public static Guid GetCertificateGuid(X509Certificate2 certificate)
        {
            // MD5 yields exactly the 16 bytes the Guid constructor needs. The hash covers the
            // thumbprint text, so the same thumbprint string always gives the same Guid.
            return new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(certificate.Thumbprint)));
        }

        /// <summary>
        /// Get the expiration date in UTC
        /// </summary>
        public static DateTime GetCertificateUtcExpirationDate(X509Certificate2 certificate)
        {
            // A null certificate gives DateTime.MinValue as a sentinel instead of throwing.
            if (certificate == null)
            {
                return DateTime.MinValue;
            }
            return certificate.NotAfter.ToUniversalTime();
        }

        /// <summary>
        /// Access to the friendly name
        /// </summary>
        public static string GetCertificateName(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return string.Empty;
            }
            return certificate.FriendlyName;
        }

        /// <summary>
        /// Certificate to Guid conversion from string input.
        /// </summary>
        public static Guid GetCertificateGuid(string s)
        {
            // Input the certificate constructor cannot parse throws here rather than reaching the
            // null check.
            X509Certificate2 certificate = LoadFromString(s);

            if (certificate == null)
            {
                return Guid.Empty;
            }

            return GetCertificateGuid(certificate);
        }

        /// <summary>
        /// Get the expiration date in UTC from a string input.
        /// </summary>
        public static DateTime GetCertificateUtcExpirationDate(string s)
        {
            X509Certificate2 certificate = LoadFromString(s);

            if (certificate == null)
            {
                return DateTime.MinValue;
            }
            return GetCertificateUtcExpirationDate(certificate);
        }

        /// <summary>
        /// Access to the friendly name from a string input.
        /// </summary>
        public static string GetCertificateName(string s)
        {
            X509Certificate2 certificate = LoadFromString(s);

            if (certificate == null)
            {
                return string.Empty;
            }
            return GetCertificateName(certificate);
        }

        /// <summary>
        /// Get the thumbprint of the certificate
        /// </summary>
        public static string GetCertificateThumbprint(string s)
        {
            X509Certificate2 certificate = LoadFromString(s);

            if (certificate == null)
            {
                return "";
            }
            return certificate.Thumbprint;
        }

        /// <summary>
        /// Load x.509 from a byte array
        /// </summary>
        public static X509Certificate2 LoadFromByteArray(byte[] bytes)
        {
            return new X509Certificate2(bytes);
        }

        /// <summary>
        /// Load x.509 from a string from the UTF-8 chain.
        /// </summary>
        public static X509Certificate2 LoadFromString(string s)
        {
            // The string is UTF-8 encoded and passed straight to the certificate constructor, so
            // it must be a text encoding that constructor accepts.
            return new X509Certificate2(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Load from a file.
        /// </summary>
        public static X509Certificate2 LoadFromFile(string file)
        {
            return new X509Certificate2(file);
        }

        /// <summary>
        /// Load certificate from store.
        /// </summary>
        public static X509Certificate2 LoadFromStore(StoreName name, StoreLocation location, X509FindType type,
            object findValue, bool fValidOnly = true)
        {
            X509Store store = null;
            X509Certificate foundCertificate = null;
            Exception e = null;

            try
            {
                store = new X509Store(name, location);
                // OpenExistingOnly never creates the store; opening a store that does not exist
                // throws.
                store.Open(OpenFlags.OpenExistingOnly);

                // With fValidOnly only certificates that pass validation are matched. When several
                // match, the first is taken.
                X509Certificate2Collection certificates = store.Certificates.Find(type, findValue, fValidOnly);

                if (certificates.Count > 0)
                {
                    foundCertificate = certificates[0];
                }
            }
            catch (Exception ex)
            {
                // The exception is held so the finally block closes the store before it is
                // rethrown.
                e = ex;
            }
            finally
            {
                if (store != null)
                {
                    store.Close();
                }
            }

            if (e != null)
            {
                throw e;
            }

            if (foundCertificate == null)
            {
                throw new Exception("No certificate found");
            }

            // A new X509Certificate2 is built from the match, and it is returned after the store
            // has been closed.
            return new X509Certificate2(foundCertificate);
        }

        /// <summary>
        /// Save as into a Base64 string format
        /// </summary>
        public static string SaveAsString(X509Certificate2 certificate)
        {
            // RawData is the encoded certificate only, so no private key is written.
            return Convert.ToBase64String(certificate.RawData);
        }
    }
}
