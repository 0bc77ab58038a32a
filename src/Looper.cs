/*
 * Runs caller-supplied callbacks on a repeating System.Timers.Timer whose period is set in
 * minutes. Each tick, or a manual ExecuteNow call, records the current time and invokes OnExecute.
 * It then invokes OnExecuteInWorkTime only if that time falls inside the start–end window checked
 * by WorkTimeChecker. Setting Interval, CanLoop or either work-time bound reapplies all timer
 * settings through SetTimer, and the timer stays off until CanLoop is set to true.
 */
using ZabotaSDK;
using System;
using System.Timers;

namespace RenlaZo
{
    public class Looper : IDisposable
    {

        public delegate void Execute(DateTime time);
        public delegate void ExecuteInWorkTime();

        public ExecuteInWorkTime OnExecuteInWorkTime;
        public Execute OnExecute;

        private readonly Timer _timer;
        /// <summary>
        /// Period in minutes; the default of 15 becomes 900000 ms through IntervalInMilliseconds.
        /// </summary>
        private int _interval = 15;
        /// <summary>
        /// Only the hour and minute of the work-time bounds matter; the fixed date part is ignored
        /// by WorkTimeChecker.
        /// </summary>
        private DateTime _startWorkTime = new DateTime(2020, 1, 1, 8, 0, 0);
        private DateTime _endWorkTime = new DateTime(2020, 1, 1, 23, 0, 0);
        private bool _canLoop;

        private ICore _core;
        /// <summary>
        /// 0 when idle and 1 while a run is in progress; it is swapped atomically so that
        /// overlapping runs are skipped.
        /// </summary>
        private int _isBusy;

        public DateTime ExecuteDateTime
        {
            get;
            private set;
        }

        public int Interval
        {
            get
            {
                return _interval;
            }
            set
            {
                _interval = value;
                SetTimer();
            }
        }
        
        public DateTime WorkTimeStart
        {
            get
            {
                return _startWorkTime;
            }
            set
            {
                // The seconds and the date of the given value are dropped, so 09:30:45 on any day
                // is stored as 09:30.
                _startWorkTime = new DateTime(2020, 1, 1, value.Hour, value.Minute, 0);
                SetTimer();
                _core.WriteLog("Установлено начальное время импортера: " + _startWorkTime.ToShortTimeString());
            }
        }

        public DateTime WorkTimeEnd
        {
            get
            {
                return _endWorkTime;
            }
            set
            {
                _endWorkTime = new DateTime(2020, 1, 1, value.Hour, value.Minute, 0);
                SetTimer();
                _core.WriteLog("Установлено конечное время импортера: " + _endWorkTime.ToShortTimeString());
            }
        }

        public bool CanLoop
        {
            get
            {
                return _canLoop;
            }
            set
            {
                _canLoop = value;
                SetTimer();
            }
        }
        private double IntervalInMilliseconds
        {
            get
            {
                return 60000 * Interval;
            }
        }

        public Looper(ICore core)
        {
            _core = core;
            // SetTimer leaves the timer disabled here because _canLoop starts false; it only
            // begins ticking once CanLoop is set to true.
            _timer = new Timer(IntervalInMilliseconds);
            _timer.Elapsed += OnTimeEvent;
            SetTimer();
        }

        private void OnTimeEvent(object source, ElapsedEventArgs e)
        {
            // AutoReset ticks and ExecuteNow can overlap, and any caller that finds the flag
            // already at 1 logs and returns without running anything.
            if (System.Threading.Interlocked.Exchange(ref _isBusy, 1) == 1)
            {
                _core.WriteLog("Can't execute looper. Looper now is busy");
                return;
            }
            try
            {
                ExecuteDateTime = DateTime.Now;
                // Exceptions from OnExecute are logged and do not stop the work-time check.
                // Exceptions from OnExecuteInWorkTime are not caught here, but the finally block
                // still clears the busy flag.
                try
                {
                    OnExecute?.Invoke(ExecuteDateTime);
                }
                catch(Exception exception)
                {
                    _core.WriteLog("Cant execute looper function: " + exception.Message);
                }

                if (!WorkTimeChecker.IsMatch(ExecuteDateTime, _startWorkTime, _endWorkTime))
                {
                    _core.WriteLog(_endWorkTime.ToString());
                    return;
                }
                OnExecuteInWorkTime?.Invoke();
            }
            finally
            {
                _isBusy = 0;
            }

        }

        private void SetTimer()
        {
            _timer.Interval = IntervalInMilliseconds;
            _timer.AutoReset = true;
            _timer.Enabled = CanLoop;
        }

        public void Dispose() {
            _timer.Stop();
            _timer.Dispose();
        }

        public void ExecuteNow()
        {
            // Runs one cycle synchronously on the caller's thread under the same busy guard; the
            // handler never reads the event args.
            OnTimeEvent(this, null);
        }
    }
}
