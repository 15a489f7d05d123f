/*
 * Event data naming one collection, a list of encoder Guids and an encryption type. The
 * constructor sets all three, and each stays publicly settable afterwards. The encoder list is
 * stored as the same list object the constructor receives.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Archiver.Encryption.Events
{
    public class EncryptionCollectionUpdatedEventArgs : EventArgs
    {
        public System.Guid Collection
        {
            get;
            set;
        }
        public List<Guid> Encoders
        {
            get;
            set;
        }
        public VideoSurveillance.Common.Enumerations.EncryptionType Type
        {
            get;
            set;
        }

        public EncryptionCollectionUpdatedEventArgs(System.Guid collection, List<Guid> encoders, VideoSurveillance.Common.Enumerations.EncryptionType type)
        {
            Collection = collection;
            Encoders = encoders;
            Type = type;

        }
    }
}
