/*
 * Extends System.Timers.Timer with a stopped flag, so Pause can disable ticking without ending the
 * run state. Continue re-enables only between Start and Stop, and both Restart overloads are Pause
 * then Continue, so a stopped timer stays stopped.
 */
using System.Timers;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class NovaTimerLightCF : System.Timers.Timer
    {
        private bool isInitialized = false;
        private bool isStopped = true;

        public NovaTimerLightCF() : base()
        {
        }

        /// <summary>
        /// Set by the first Start and never cleared, not even by Stop.
        /// </summary>
        public bool IsInitialized
        {
            get { return isInitialized; }
        }

        public void Pause()
        {
            Enabled = false;
        }

        public void Continue()
        {
            if (!isStopped)
            {
                Enabled = true;
            }
        }

        public void Stop()
        {
            isStopped = true;
            Enabled = false;
        }

        public void Start()
        {
            isInitialized = true;
            isStopped = false;
            Enabled = true;
        }

        public void Restart()
        {
            Pause();
            Continue();
        }
        /// <summary>
        /// The interval is changed while the timer is disabled. If the timer was running,
        /// re-enabling starts a fresh countdown with the new interval; if it was stopped, only the
        /// interval changes.
        /// </summary>
        public void Restart(int newInterval)
        {
            Pause();
            Interval = newInterval;
            Continue();
        }
    }
}
