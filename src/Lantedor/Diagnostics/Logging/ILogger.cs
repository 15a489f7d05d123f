using System;

namespace Lantedor.Diagnostics.Logging
{
    /// <summary>
    /// Logger of one instance. A level that is off gives null.
    /// </summary>
    public interface ILogger : IDisposable
    {
        LogLevelWriter Debug { get; }

        LogLevelWriter Info { get; }

        LogLevelWriter Warning { get; }
    }
}
