/*
 * Holds the working state kept for one encoder: its encryption type for each collection, its next
 * expiration, its keys by Guid, an Mki with a flag that records whether it was assigned, its
 * streams, a usage-to-stream map and Roc tuples per stream. ToString joins all of this into
 * multi-line text and formats the expiration with Utilities.ToLogTime.
 */
using Lantedor.VideoSurveillance.Common.Enumerations;
using Lantedor.Utils;
using System;
using System.Collections.Generic;
using System.Text;

namespace Lantedor.Archiver.Encryption
{
    internal class EncryptionKeyEncoderCollection
    {
        /// <summary>
        /// The backing field lets the Mki setter also raise IsMkiSet. Without that flag, an
        /// assigned zero could not be told apart from the default zero.
        /// </summary>
        private UInt32 m_mki;

        public Guid EncoderGuid
        {
            get;
            set;
        } = Guid.Empty;

        public Dictionary<Guid, Entities.EncryptionType> EncryptionTypePerCollection
        {
            get;
            set;
        } = new Dictionary<Guid, Entities.EncryptionType>(FairGuidComparer.Default);

        /// <summary>
        /// This starts at DateTime.MinValue until a caller assigns a real time.
        /// </summary>
        public DateTime NextExpirationTime
        {
            get;
            set;
        } = DateTime.MinValue;

        public Dictionary<Guid, Video.IO.Metadata.EncryptionSpecificTypes.EncryptionKeyInfo> Keys
        {
            get;
            set;
        } = new Dictionary<Guid, Video.IO.Metadata.EncryptionSpecificTypes.EncryptionKeyInfo>(FairGuidComparer.Default);

        public uint Mki
        {
            get
            {
                return m_mki;
            }
            set
            {
                m_mki = value;
                // Every assignment marks the value as set, including an assignment of 0. This
                // setter never clears the flag; only the public IsMkiSet setter can reset it.
                IsMkiSet = true;
            }
        }

        public bool IsMkiSet
        {
            get;
            set;
        } = false;
        public List<Guid> Streams
        {
            get;
            set;
        } = new List<Guid>();

        public Dictionary<Entities.StreamUsage, Guid> StreamUsages
        {
            get;
            set;
        } = new Dictionary<Entities.StreamUsage, Guid>();


        /// <summary>
        /// Each entry is keyed by a stream Guid. ToString looks entries up using the Guids that
        /// StreamUsages maps to.
        /// </summary>
        public Dictionary<Guid, (uint RocValue, uint RocRef)> StreamRoc
        {
            get;
            set;
        } = new Dictionary<Guid, (uint RocValue, uint RocRef)>();

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine($"EncoderId: {EncoderGuid}");
            // Joining a dictionary writes each entry through KeyValuePair.ToString, so the line
            // reads like "[guid, type],[guid, type]".
            builder.AppendLine($"EncryptionType: " + string.Join(",", EncryptionTypePerCollection));
            builder.AppendLine($"Mki: {Mki} (IsSet={IsMkiSet})");
            builder.AppendLine($"Expiration: {Utilities.ToLogTime(NextExpirationTime)}");
            builder.AppendLine($"Streams: " + string.Join(",", Streams));
            // A row is written for each usage only. Streams listed in Streams or StreamRoc that no
            // usage points to get no row of their own.
            foreach (KeyValuePair<Entities.StreamUsage, Guid> usage in StreamUsages)
            {
                if (StreamRoc.TryGetValue(usage.Value, out (uint RocValue, uint RocRef) roc))
                {
                    builder.AppendLine($"{usage.Key}|{usage.Value}|{roc.RocValue}|{roc.RocRef}");
                }
                else
                {
                    // A usage whose stream has no Roc entry still gets a row, with N/A in both Roc
                    // columns.
                    builder.AppendLine($"{usage.Key}|{usage.Value}|N/A|N/A");
                }
            }
            return builder.ToString();
        }
    }
}
