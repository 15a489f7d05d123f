using System;

namespace Lantedor.Archiver.Entities
{
    /// <summary>
    /// Stream of one usage of a video encoder.
    /// </summary>
    public class VideoEncoderUsage
    {
        public StreamUsage Usage { get; set; }

        public Guid StreamId { get; set; } = Guid.Empty;
    }
}
