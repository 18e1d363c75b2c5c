using System;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Used to calculate the StartTime of an event to elapsed time.
    /// </summary>
    public class ExecutionTime
    {
        /// <summary>
        /// Time when an event starts.
        /// </summary>
        #region Start Time
        public DateTime StartTime { get; set; }
        #endregion

        /// <summary>
        /// Initializes an ExecutionTime object with the start time.
        /// </summary>
        public ExecutionTime()
        {
            // UTC is used so that a local clock change, such as daylight saving, does not skew the
            // measured span.
            StartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Subtract the StartTime from the current UTC time to calculate 
        /// the total execution time.
        /// </summary>
        /// <returns>The formatted execution time.</returns>
        public string Elapsed()
        {
            // The value is truncated to whole milliseconds and N0 adds group separators for the
            // current culture, for example 12345.9 becomes "12,345" in en-US.
            return string.Format("Execution time: {0:N0} ms.", (long)(DateTime.UtcNow - StartTime).TotalMilliseconds);
        }
    }
}
