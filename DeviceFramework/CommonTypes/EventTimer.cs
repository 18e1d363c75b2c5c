using System;
using System.Diagnostics;
using System.Timers;

namespace DeviceFramework.CommonTypes
{
    /// <summary>
    /// Provides a method to start, stop or pause the timer and
    /// will trigger an event at a set interval.
    /// </summary>
    public class EventTimer : IDisposable
    {
        /// <summary>
        /// The timer object to trigger the event.
        /// </summary>
        #region Timer Trigger
        private Timer TimerObj { get; set; }
        #endregion

        /// <summary>
        /// The time since the timer has been started.
        /// </summary>
        #region Timer Monitor
        private Stopwatch TimeSinceStart { get; set; }
        #endregion

        /// <summary>
        /// The event to trigger when the set interval has been reached.
        /// </summary>
        #region Timer Event
        private Action<DateTime> OnTimerEvent { get; set; }
        #endregion

        /// <summary>
        /// Event interval in ms.
        /// </summary>
        public double Interval { get; private set; }

        /// <summary>
        /// Time since the timer has been started.
        /// </summary>
        #region Elapsed Milliseconds
        public double ElapsedMilliseconds
        {
            // Falls back to zero when the stopwatch is absent, so Start treats the full Interval
            // as remaining.
            get { return TimeSinceStart != null ? TimeSinceStart.ElapsedMilliseconds : 0; }
        }
        #endregion

        /// <summary>
        /// The status of the underlying timer.
        /// </summary>
        #region Is Running
        public bool IsRunning
        {
            // Enabled turns false when the timer is stopped, paused or has fired, so a paused
            // timer reads as not running even though IsStarted stays true.
            get { return TimerObj == null ? false : TimerObj.Enabled; }
        }
        #endregion

        /// <summary>
        /// Represents if the timer is in the state of started (running or paused).
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Initializes an EventTimer with the given interval and OnTimerEvent method.
        /// </summary>
        /// <param name="interval">The interval in ms to trigger the timer event.</param>
        /// <param name="onTimerEvent">The method the timer will invoke.</param>
        public EventTimer(double interval, Action<DateTime> onTimerEvent)
        {
            Interval = interval;
            OnTimerEvent = onTimerEvent;
            TimeSinceStart = new Stopwatch();
            IsStarted = false;

            TimerObj = new Timer();
            TimerObj.Elapsed += OnElapsed;
        }

        /// <summary>
        /// Kills the Timer.
        /// </summary>
        public void Dispose()
        {
            if (TimerObj != null)
            {
                TimerObj.Dispose();
            }
        }

        /// <summary>
        /// Starts the Timer.
        /// </summary>
        public void Start()
        {
            if (IsStarted)
            {
                // Restarting while started goes through the default Stop, which clears the elapsed
                // time, so the delay runs the full Interval again. Only a paused timer, where
                // IsStarted is false, keeps its elapsed time and resumes.
                Stop();
            }
            
            // Only the time left is scheduled. For example, an Interval of 5000 ms paused after
            // 3000 ms resumes with 2000 ms on the timer.
            if (Interval > ElapsedMilliseconds)
            {
                TimerObj.Interval = Interval - ElapsedMilliseconds;
            }
            else
            {
                // When nothing remains, the callback runs at once on the calling thread and the
                // timer stays unstarted. OnTimerEvent is not checked for null on this path.
                TimerObj.Stop();
                TimeSinceStart.Reset();
                OnTimerEvent(DateTime.Now);
                return;
            }
            
            TimerObj.Start();
            TimeSinceStart.Start();
            // IsStarted is set last. OnElapsed only invokes the callback while it is true, so a
            // firing after Stop does not reach the callback.
            IsStarted = true;
        }

        /// <summary>
        /// Starts the Timer with a new interval to trigger the 
        /// timer event.
        /// </summary>
        /// <param name="newInterval">The interval in ms to trigger the timer event.</param>
        public void Start(double newInterval)
        {
            Interval = newInterval;
            Start();
        }

        /// <summary>
        /// Stops the Timer.
        /// </summary>
        /// <param name="doReset">Clears the parameters tracking the timer passed time</param>
        public void Stop(bool doReset = true)
        {
            if(TimerObj == null) { return; }
            TimerObj.Stop();

            // Passing false keeps the accumulated time so that a later Start can resume. The
            // default clears it.
            if (doReset) { TimeSinceStart.Reset(); }
            else { TimeSinceStart.Stop(); }

            IsStarted = false;
        }

        /// <summary>
        /// Pauses the Timer.
        /// </summary>
        public void Pause()
        {
            if (IsStarted) { Stop(false); }
        }

        /// <summary>
        /// Signals the Timer has reached the set interval.
        /// </summary>
        /// <param name="sender">Object the event is called from.</param>
        /// <param name="ea">Event Arguments that contains the signal time.</param>
        private void OnElapsed(object sender, ElapsedEventArgs ea)
        {
            if (TimerObj == null || TimeSinceStart == null) { return; }
            // Stopping here makes each start fire only once rather than repeating at the interval.
            TimerObj.Stop();
            TimeSinceStart.Reset();

            // This runs on a thread-pool thread of System.Timers.Timer, not the thread that called
            // Start. IsStarted is not cleared, so the timer still reports started after it fires.
            if (OnTimerEvent != null && IsStarted) { OnTimerEvent(ea.SignalTime); }
        }
    }
}
