using System;
using System.IO;

namespace Lantedor.Diagnostics.Logging
{
    /// <summary>
    /// Creates the loggers, which write to standard error.
    /// </summary>
    public static class GlobalLogManager
    {
        /// <summary>
        /// Create a logger named after the type of its owner, with all levels on.
        /// </summary>
        public static ILogger CreateInstanceLogger(object owner)
        {
            return new InstanceLogger(Console.Error, owner.GetType().Name);
        }

        private class InstanceLogger : ILogger
        {
            private readonly TextWriter m_writer;

            public InstanceLogger(TextWriter writer, string owner)
            {
                m_writer = writer;
                Debug = new LogLevelWriter(writer, "DEBUG", owner);
                Info = new LogLevelWriter(writer, "INFO", owner);
                Warning = new LogLevelWriter(writer, "WARNING", owner);
            }

            public LogLevelWriter Debug { get; }

            public LogLevelWriter Info { get; }

            public LogLevelWriter Warning { get; }

            public void Dispose()
            {
                m_writer.Flush();
            }
        }
    }
}
