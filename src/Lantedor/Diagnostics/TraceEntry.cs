using System.Globalization;

namespace Lantedor.Diagnostics
{
    /// <summary>
    /// Log entry made of a formatted message and an optional detail.
    /// </summary>
    public class TraceEntry
    {
        private readonly string m_message;

        public TraceEntry(string format, params object[] args)
        {
            m_message = string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Detail written after the message.
        /// </summary>
        public string DetailedMessage { get; set; }

        public override string ToString()
        {
            return m_message;
        }
    }
}
