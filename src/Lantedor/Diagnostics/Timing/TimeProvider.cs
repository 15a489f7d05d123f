namespace Lantedor.Diagnostics.Timing
{
    /// <summary>
    /// Gives the timers.
    /// </summary>
    public class TimeProvider
    {
        public static TimeProvider Current { get; } = new TimeProvider();

        /// <summary>
        /// Create a new timer, stopped.
        /// </summary>
        public ITimer GetNewTimer()
        {
            return new Timer();
        }

        private class Timer : System.Timers.Timer, ITimer
        {
        }
    }
}
