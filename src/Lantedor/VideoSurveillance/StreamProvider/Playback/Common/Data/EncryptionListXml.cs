using System.Collections.Generic;

namespace Lantedor.VideoSurveillance.StreamProvider.Playback.Common.Data
{
    /// <summary>
    /// Certificates of an encoder's collection, as written by XmlSerializer.
    /// </summary>
    public class EncryptionListXml
    {
        public List<XmlCertificate> Certificates { get; set; }
    }
}
