namespace Lantedor.Archiver.Entities
{
    /// <summary>
    /// Usage of a stream of a video encoder.
    /// </summary>
    public enum StreamUsage
    {
        Live,
        Recording
    }
}
