/*
 * Holds one collection's settings as mutable properties with non-null defaults: empty Guids, no
 * encryption and empty lists. Because the lists already exist, a collection initializer such as
 * Encoders = { encoder } adds to them straight away. ToString writes one line per property, in
 * declaration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lantedor.Archiver.Entities
{
    /// <summary>
    /// Archiver configuration of a collection of encoders and the certificates their keys are encrypted for.
    /// </summary>
    public class ArchiverCollection
    {
        public Guid Guid { get; set; } = Guid.Empty;

        public List<Guid> Encoders { get; set; } = new List<Guid>();

        /// <summary>
        /// None by default, so a collection is unencrypted until EncryptionType is set.
        /// </summary>
        public EncryptionType EncryptionType { get; set; } = EncryptionType.None;

        public List<EncryptionCertificate> EncryptionCertificates { get; set; } = new List<EncryptionCertificate>();

        public bool UseChainEncryption { get; set; }

        public bool AllowOlderClientsToDecrypt { get; set; }

        /// <summary>
        /// Seconds between two keys of an encoder.
        /// </summary>
        public int EncryptionKeyChangeFrequency { get; set; }

        public Guid VideoEncoderDevice { get; set; } = Guid.Empty;

        public List<VideoEncoderUsage> VideoEncoderUsages { get; set; } = new List<VideoEncoderUsage>();

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine($"CollectionId: {Guid}");
            builder.AppendLine($"Encoders: " + string.Join(",", Encoders));
            builder.AppendLine($"EncryptionType: {EncryptionType}");
            // Only certificate ids are listed, never the PEM text, and an empty list leaves
            // nothing after the colon.
            builder.AppendLine($"Certificates: " + string.Join(",", EncryptionCertificates.Select(x => x.Id)));
            builder.AppendLine($"UseChainEncryption: {UseChainEncryption}");
            builder.AppendLine($"AllowOlderClientsToDecrypt: {AllowOlderClientsToDecrypt}");
            builder.AppendLine($"EncryptionKeyChangeFrequency: {EncryptionKeyChangeFrequency}");
            builder.AppendLine($"VideoEncoderDevice: {VideoEncoderDevice}");
            // Each usage prints as Usage|StreamId, for example Recording|<stream guid>, joined by
            // commas.
            builder.AppendLine($"VideoEncoderUsages: " + string.Join(",", VideoEncoderUsages.Select(x => $"{x.Usage}|{x.StreamId}")));
            return builder.ToString();
        }
    }
}
