using System;
using Lantedor.VideoSurveillance.Common.Crypto;

namespace Lantedor.Archiver.Entities
{
    /// <summary>
    /// Certificate of an archiver collection, equal to another with the same id and data.
    /// </summary>
    public class EncryptionCertificate : IEncryptionCertificate
    {
        public Guid Id { get; set; } = Guid.Empty;

        public string CertificateData { get; set; }

        public override bool Equals(object obj)
        {
            return obj is EncryptionCertificate other && Id == other.Id && CertificateData == other.CertificateData;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode() ^ (CertificateData?.GetHashCode() ?? 0);
        }
    }
}
