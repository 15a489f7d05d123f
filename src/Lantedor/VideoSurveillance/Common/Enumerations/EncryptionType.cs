/*
 * Flag values the archiver's EncryptionType is cast to, one to one.
 */
using System;

namespace Lantedor.VideoSurveillance.Common.Enumerations
{
    [Flags]
    public enum EncryptionType
    {
        None = 0,
        InTransit = 1,
        AtRest = 2
    }
}
