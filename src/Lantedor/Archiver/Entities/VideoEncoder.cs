using System;
using System.Collections.Generic;

namespace Lantedor.Archiver.Entities
{
    /// <summary>
    /// Video encoder with the stream of each usage.
    /// </summary>
    public class VideoEncoder
    {
        public Guid Guid { get; set; } = Guid.Empty;

        public Dictionary<StreamUsage, Guid> StreamUsages { get; set; } = new Dictionary<StreamUsage, Guid>();
    }
}
