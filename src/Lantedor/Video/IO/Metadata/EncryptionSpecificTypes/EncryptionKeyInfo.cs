/*
 * Holds an encrypted master key, the per-layer keys of chain encryption and the OAEP flag, all set
 * only through the constructors.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.Video.IO.Metadata.EncryptionSpecificTypes
{
    /// <summary>
    /// Encrypted master key, with the encrypted layer keys of chain encryption.
    /// </summary>
    public class EncryptionKeyInfo
    {
        /// <summary>
        /// Without chain encryption the layer key list is empty, not null.
        /// </summary>
        public EncryptionKeyInfo(byte[] encryptedKey, bool useOaep)
            : this(encryptedKey, new List<byte[]>(), useOaep)
        {
        }

        public EncryptionKeyInfo(byte[] encryptedKey, List<byte[]> decryptionKeys, bool useOaep)
        {
            EncryptedKey = encryptedKey;
            DecryptionKeys = decryptionKeys;
            UseOaep = useOaep;
        }

        public byte[] EncryptedKey { get; private set; }

        public List<byte[]> DecryptionKeys { get; private set; }

        public bool UseOaep { get; private set; }

        /// <summary>
        /// Deep copy.
        /// </summary>
        public EncryptionKeyInfo Clone()
        {
            // Each array is copied, so changing bytes in the clone leaves the original unchanged.
            return new EncryptionKeyInfo((byte[])EncryptedKey.Clone(), DecryptionKeys.Select(x => (byte[])x.Clone()).ToList(), UseOaep);
        }
    }
}
