/*
 * Calls OnTimeout once, after a given number of minutes, unless StopTimeout runs first.
 */
using System;
using System.Timers;

namespace LLEAPSimulatorUpdateClient.Helpers
{
    public class DotNetInstallationTimeoutHandler
    {
        private Timer _timer;
        public Action OnTimeout;

        public DotNetInstallationTimeoutHandler()
        {
            _timer = new Timer();
            _timer.Elapsed += OnTimedEvent;
            // A single shot, so the callback fires once per start.
            _timer.AutoReset = false;        
        }

        public void StartTimeout(double intervalMinutes)
        {
            // While a countdown runs, further starts are ignored and the first deadline stands.
            if (_timer.Enabled)
            {
                return;
            }

            _timer.Interval = TimeSpan.FromMinutes(intervalMinutes).TotalMilliseconds;
            _timer.Start();
        }

        public void StopTimeout()
        {
            _timer.Stop();
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread, so OnTimeout runs off the UI thread.
            OnTimeout?.Invoke();
        }
    }
}
