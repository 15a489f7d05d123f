using System;

namespace Lantedor.Archiver.Entities
{
    /// <summary>
    /// Encryption of an archiver collection.
    /// </summary>
    [Flags]
    public enum EncryptionType
    {
        None = 0,
        InTransit = 1,
        AtRest = 2
    }
}
