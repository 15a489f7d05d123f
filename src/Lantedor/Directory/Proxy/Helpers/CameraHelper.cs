using System;

namespace Lantedor.Directory.Proxy.Helpers
{
    public static class CameraHelper
    {
        /// <summary>
        /// Types of the guids of one encoder, held in one byte of the guid.
        /// </summary>
        public enum VideoEncoderGuidTypes
        {
            Settings
        }

        /// <summary>
        /// Byte of the guid that holds its type; the guids of one encoder differ only there.
        /// </summary>
        private const int TypeByteIndex = 15;

        /// <summary>
        /// From any guid of an encoder, the guid of the given type of the same encoder.
        /// </summary>
        public static Guid TransformEncoderGuid(this Guid guid, VideoEncoderGuidTypes type)
        {
            var bytes = guid.ToByteArray();
            bytes[TypeByteIndex] = (byte)type;
            return new Guid(bytes);
        }
    }
}
