/*
 * Bundles one Mki value, a list of Roc entries, a single key info and a list of (Guid, string)
 * certificate pairs. All four are set once by the constructor and can only be read from outside
 * the class.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Archiver.Encryption
{
    public class EncryptionKeyContainer
    {
        /// <summary>
        /// The constructor stores both lists as the same list objects it receives. Any later change
        /// the caller makes to those lists shows through Roc and Certificates.
        /// </summary>
        public EncryptionKeyContainer(uint mki, List<Video.IO.Metadata.EncryptionSpecificTypes.Roc> roc, Video.IO.Metadata.EncryptionSpecificTypes.EncryptionKeyInfo key, List<Tuple<Guid, string>> certificates)
        {
            Mki = mki;
            Roc = roc;
            Key = key;
            Certificates = certificates;
        }

        public uint Mki
        {
            get;
            private set;
        }

        public List<Video.IO.Metadata.EncryptionSpecificTypes.Roc> Roc
        {
            get;
            private set;
        }

        public Video.IO.Metadata.EncryptionSpecificTypes.EncryptionKeyInfo Key
        {
            get;
            private set;
        }

        public List<Tuple<Guid, string>> Certificates
        {
            get;
            private set;
        }
    }
}
