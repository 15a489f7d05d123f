/*
 * Tests the static certificate helpers against the alpha and bravo test data: loading alpha from
 * text, file and bytes, an encryption round trip, the fields read from a PEM, lookup in the
 * current user's store, and key sizes for each provider. DataFile and Pfx come from the key
 * collection tests through the static using.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static Lantedor.Archiver.Encryption.Tests.EncryptionKeyCollectionTests;

namespace Lantedor.Archiver.Encryption.Tests
{
    public class CertificateManagerTests
    {
        /// <summary>
        /// Thumbprint expected of alpha; every load path must end at this same value.
        /// </summary>
        private const string AlphaThumbprint = "6738AE720217D6E4DE552273B63D3C947312B9F7";

        [Fact]
        public void LoadsEncryptsDecryptsAndDescribesACertificate()
        {
            var pem = System.IO.File.ReadAllText(DataFile("alpha.pem"));
            var certificate = CertificateManager.LoadFromString(pem);

            Assert.Equal(AlphaThumbprint, CertificateManager.LoadFromFile(DataFile("alpha.pem")).Thumbprint);
            // SaveAsString must give base64 of the certificate bytes, since decoding it and
            // loading those bytes gives the same thumbprint back.
            Assert.Equal(AlphaThumbprint, CertificateManager.LoadFromByteArray(Convert.FromBase64String(CertificateManager.SaveAsString(certificate))).Thumbprint);
            // Encrypting needs only the public PEM certificate, while decrypting needs the PFX
            // with its private key.
            Assert.Equal("secret", CertificateManager.DecryptAsString(CertificateManager.Encrypt("secret", certificate), Pfx("alpha")));
            Assert.Equal(new Guid("85242e64-3490-003c-6f0c-26a2fd08212f"), CertificateManager.GetCertificateGuid(pem));
            Assert.Equal(AlphaThumbprint, CertificateManager.GetCertificateThumbprint(pem));
            Assert.Equal(new DateTime(2126, 11, 17, 4, 48, 5, DateTimeKind.Utc), CertificateManager.GetCertificateUtcExpirationDate(pem));
            // For alpha the name comes back as an empty string, not null.
            Assert.Equal(string.Empty, CertificateManager.GetCertificateName(pem));
        }

        [Fact]
        public void LoadsFromTheStoreOnlyACertificateThatIsThere()
        {
            var certificate = Pfx("alpha");
            // Alpha is added to the real current-user store; the finally block removes it even
            // when an assertion fails, so a run leaves the store as it found it.
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                Assert.Equal(AlphaThumbprint, CertificateManager.LoadFromStore(StoreName.My, StoreLocation.CurrentUser, X509FindType.FindByThumbprint, AlphaThumbprint, false).Thumbprint);
                // A thumbprint not in the store, bravo's here, makes LoadFromStore throw a plain
                // Exception instead of returning null.
                Assert.Equal("No certificate found", Assert.Throws<Exception>(() => CertificateManager.LoadFromStore(StoreName.My, StoreLocation.CurrentUser, X509FindType.FindByThumbprint, Pfx("bravo").Thumbprint, false)).Message);
            }
            finally
            {
                store.Remove(certificate);
                store.Close();
            }
        }

        /// <summary>
        /// Each row gives a size the provider accepts and, where present, one it refuses; 240 bits
        /// gives 30 bytes, and no refused size is checked for RNGCryptoServiceProvider.
        /// </summary>
        [Theory]
        [InlineData(EncryptionKeyManager.EncryptionKeyManagerProviders.RNGCryptoServiceProvider, 240, null)]
        [InlineData(EncryptionKeyManager.EncryptionKeyManagerProviders.TripleDESCryptoServiceProvider, 192, 100)]
        [InlineData(EncryptionKeyManager.EncryptionKeyManagerProviders.AesManaged, 256, 100)]
        [InlineData(EncryptionKeyManager.EncryptionKeyManagerProviders.RijndaelManaged, 256, 100)]
        [InlineData(EncryptionKeyManager.EncryptionKeyManagerProviders.RC2CryptoServiceProvider, 128, 100)]
        public void GenerateKeyGivesAKeyOfTheSizeOrNullForASizeItsProviderRefuses(EncryptionKeyManager.EncryptionKeyManagerProviders provider, int size, int? refusedSize)
        {
            Assert.Equal(size / 8, EncryptionKeyManager.GenerateKey(size, provider).Length);
            if (refusedSize.HasValue)
            {
                Assert.Null(EncryptionKeyManager.GenerateKey(refusedSize.Value, provider));
            }
        }
    }
}
