using System;
using System.Timers;

namespace Lantedor.Diagnostics.Timing
{
    /// <summary>
    /// Timer that raises Elapsed every Interval milliseconds.
    /// </summary>
    public interface ITimer : IDisposable
    {
        event ElapsedEventHandler Elapsed;

        double Interval { get; set; }

        bool AutoReset { get; set; }

        bool Enabled { get; set; }

        void Start();
    }
}
