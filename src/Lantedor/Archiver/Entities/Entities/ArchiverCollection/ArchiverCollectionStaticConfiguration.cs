namespace Lantedor.Archiver.Entities.Entities.ArchiverCollection
{
    /// <summary>
    /// Settings shared by all archiver collections.
    /// </summary>
    public class ArchiverCollectionStaticConfiguration
    {
        public static ArchiverCollectionStaticConfiguration Instance { get; } = new ArchiverCollectionStaticConfiguration();

        /// <summary>
        /// Seconds between two checks for expired keys.
        /// </summary>
        public int EncryptionKeyTimerUpdateFrequency { get; set; } = 10;
    }
}
