using System;

namespace Lantedor.Sentinel.Common.Config.Enumerations
{
    public static class StreamingType
    {
        /// <summary>
        /// Id of the pseudo certificate of encryption in transit, which gets the plain key.
        /// </summary>
        public static readonly Guid CertificateInTransit = new Guid("7c1a3f52-4e0b-4d8e-9b6a-2f5d8c0e1a47");
    }
}
