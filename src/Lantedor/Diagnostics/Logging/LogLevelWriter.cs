/*
 * Writes each entry to the shared writer as one line of time stamp, level, owner and message. The
 * other two Trace overloads build a message string and pass it to the string overload.
 */
using System;
using System.IO;
using Lantedor.Diagnostics.Timing;
using Lantedor.Utils;

namespace Lantedor.Diagnostics.Logging
{
    /// <summary>
    /// Writes the entries of one level of a logger, one line an entry.
    /// </summary>
    public class LogLevelWriter
    {
        private readonly TextWriter m_writer;
        private readonly string m_level;
        private readonly string m_owner;

        public LogLevelWriter(TextWriter writer, string level, string owner)
        {
            m_writer = writer;
            m_level = level;
            m_owner = owner;
        }

        public void Trace(string message)
        {
            m_writer.WriteLine($"{Utilities.ToLogTime(TimeEx.UtcNow)} {m_level} {m_owner}: {message}");
        }

        public void Trace(Exception ex, string message)
        {
            // Only the exception's Message is written, not its type or stack trace.
            Trace($"{message}: {ex.Message}");
        }

        public void Trace(TraceEntry entry)
        {
            Trace(entry.DetailedMessage == null ? entry.ToString() : $"{entry} ({entry.DetailedMessage})");
        }
    }
}
