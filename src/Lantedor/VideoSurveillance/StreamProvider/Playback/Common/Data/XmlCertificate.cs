/*
 * One certificate of EncryptionListXml, serialized as its thumbprint and guid.
 */
using System;

namespace Lantedor.VideoSurveillance.StreamProvider.Playback.Common.Data
{
    public class XmlCertificate
    {
        public string CertificateThumbprint { get; set; }

        public Guid CertificateGuid { get; set; }
    }
}
