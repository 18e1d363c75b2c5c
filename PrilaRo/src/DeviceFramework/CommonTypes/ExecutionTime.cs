/*
 * Records the UTC time at construction and reports the whole milliseconds elapsed since then as
 * formatted text.
 */
using System;

namespace PrilaRo.DeviceFramework.CommonTypes
{
    public class ExecutionTime
    {
        public DateTime StartTime { get; set; }

        public ExecutionTime()
        {
            StartTime = DateTime.UtcNow;
        }

        public string Elapsed()
        {
            return string.Format("Execution time: {0:N0} ms.", (long)(DateTime.UtcNow - StartTime).TotalMilliseconds);
        }
    }
}
