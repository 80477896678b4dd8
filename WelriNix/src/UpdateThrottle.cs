using System.Diagnostics;

namespace WelriNix
{
    /// <summary>
    /// Used to throttle callbacks so they don't happen too often
    /// </summary>
    internal class UpdateThrottle
    {
        public UpdateThrottle(long startupPeriodMS, long updateIntervalMS)
        {
            _startupPeriodMS = startupPeriodMS; 
            _updateIntervalMS = updateIntervalMS;
            _stopWatch.Start();
        }

        /// <summary>
        /// Are updates ok new based on elapsed time since last update
        /// </summary>
        /// <returns></returns>
        public bool IsUpdateAllowed()
        {
            if (!_stopWatch.IsRunning)
            {
                _stopWatch.Start();
            }

            long current = _stopWatch.ElapsedMilliseconds;
            
            // During the startup period every call is allowed; after that, a call is allowed only
            // when more than the interval has passed since the last allowed one, for example with
            // 100 and 500 a call at 700 ms after one at 150 ms is allowed.
            bool isAllowed = (current < _startupPeriodMS);

            if (!isAllowed)
            {
                isAllowed = (current - _lastUpdate) > _updateIntervalMS;
            }

            if (isAllowed)
            {
                // Only allowed calls move the last-update time, so calls that were refused don't
                // delay the next update.
                _lastUpdate = current;
            }

            return isAllowed;
        }


        readonly Stopwatch _stopWatch = new Stopwatch();
        long _startupPeriodMS;
        long _updateIntervalMS;
        long _lastUpdate;
    }

}
