using System;

namespace Lantedor.VideoSurveillance.Common.Crypto
{
    /// <summary>
    /// Certificate of a collection: its id and its PEM text.
    /// </summary>
    public interface IEncryptionCertificate
    {
        Guid Id { get; }

        string CertificateData { get; }
    }
}
