/*
 * Produces random key bytes of a requested bit size. The bytes come either straight from a
 * cryptographic random generator or from the GenerateKey method of the chosen symmetric algorithm.
 * On a CryptographicException, or when the type matches no branch, the method returns null instead
 * of throwing.
 */
using System.Security.Cryptography;

namespace Lantedor.Archiver.Encryption
{
    public class EncryptionKeyManager
    {
        public enum EncryptionKeyManagerProviders
        {
            RNGCryptoServiceProvider,
            TripleDESCryptoServiceProvider,
            AesManaged,
            RijndaelManaged,
            RC2CryptoServiceProvider
        }

        public static byte[] GenerateKey(int keySize, EncryptionKeyManagerProviders type)
        {
            byte[] key = null;
            try
            {
                if (type == EncryptionKeyManagerProviders.RNGCryptoServiceProvider)
                {
                    RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();
                    // keySize is given in bits and is divided by 8 with integer division. For
                    // example, 256 gives 32 bytes and 100 gives 12 bytes. A negative size makes
                    // this allocation throw an exception that the catch below does not handle.
                    key = new byte[keySize / 8];
                    rand.GetBytes(key);
                }
                else
                {
                    SymmetricAlgorithm enc = null;
                    switch (type)
                    {
                        case EncryptionKeyManagerProviders.TripleDESCryptoServiceProvider:
                            // Setting a KeySize the algorithm does not support throws
                            // CryptographicException. For example, AesManaged with 100 lands in
                            // the catch, so the method returns null.
                            enc = new TripleDESCryptoServiceProvider { KeySize = keySize };
                            break;
                        case EncryptionKeyManagerProviders.AesManaged:
                            enc = new AesManaged { KeySize = keySize };
                            break;
                        case EncryptionKeyManagerProviders.RijndaelManaged:
                            enc = new RijndaelManaged { KeySize = keySize };
                            break;
                        case EncryptionKeyManagerProviders.RC2CryptoServiceProvider:
                            enc = new RC2CryptoServiceProvider { KeySize = keySize };
                            break;
                    }

                    // enc stays null only when type is outside the listed cases, for example an
                    // integer cast to the enum. In that case key stays null.
                    if (enc != null)
                    {
                        enc.GenerateKey();
                        key = enc.Key;
                    }
                }
            }
            catch (CryptographicException)
            {
            }
            // Callers must check for null, which comes back after a caught exception or an
            // unmatched type.
            return key;
        }
    }
}
