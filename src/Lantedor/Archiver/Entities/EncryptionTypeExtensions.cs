namespace Lantedor.Archiver.Entities
{
    public static class EncryptionTypeExtensions
    {
        /// <summary>
        /// True when any encryption flag is set.
        /// </summary>
        public static bool IsAnyEncryptionEnabled(this EncryptionType type)
        {
            return type != EncryptionType.None;
        }

        /// <summary>
        /// The same value as the common encryption type.
        /// </summary>
        public static VideoSurveillance.Common.Enumerations.EncryptionType ToCommonEncryptionType(this EncryptionType type)
        {
            return (VideoSurveillance.Common.Enumerations.EncryptionType)type;
        }
    }
}
