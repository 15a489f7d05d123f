using Lantedor.Archiver.Entities;

namespace Lantedor.Video.IO.Metadata.EncryptionSpecificTypes
{
    /// <summary>
    /// Rollover counter of one stream usage and the RTP time stamp it was set at.
    /// </summary>
    public class Roc
    {
        public Roc(StreamUsage usage, uint rocValue, uint rocRef)
        {
            Usage = usage;
            RocValue = rocValue;
            RocRef = rocRef;
        }

        public StreamUsage Usage { get; private set; }

        public uint RocValue { get; private set; }

        public uint RocRef { get; private set; }
    }
}
