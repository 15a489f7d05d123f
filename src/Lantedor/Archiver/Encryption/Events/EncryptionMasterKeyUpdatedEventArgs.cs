/*
 * Event data carrying a collection, an encoder, a numeric key id and the raw key bytes, all
 * assigned only by the constructor. The byte array is stored as the same array object that is
 * passed in, so later writes to that array show through EncryptionKeyValue.
 */
using System;

namespace Lantedor.Archiver.Encryption.Events
{
    public class EncryptionMasterKeyUpdatedEventArgs : EventArgs
    {
        public System.Guid Encoder
        {
            get;
            private set;
        }
        public System.Guid Collection
        {
            get;
            private set;
        }
        public System.UInt32 EncryptionKeyId
        {
            get;
            private set;
        }
        public Byte[] EncryptionKeyValue
        {
            get;
            private set;
        }

        public EncryptionMasterKeyUpdatedEventArgs(System.Guid collection, System.Guid encoder, System.UInt32 keyId, Byte[] keyValue)
        {
            Collection = collection;
            Encoder = encoder;
            EncryptionKeyId = keyId;
            EncryptionKeyValue = keyValue;
        }
    }
}
