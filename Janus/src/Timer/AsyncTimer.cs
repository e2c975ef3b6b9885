using System;

namespace Janus.Timer
{
    /// <summary>
    /// Calls Callback on a thread-pool thread, once after CreateTimer or repeatedly after Start,
    /// until Stop. An exception from the callback is logged, not thrown on the timer thread.
    /// </summary>
    public class AsyncTimer
    {
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(AsyncTimer).FullName);
        private readonly string _name;
        private System.Threading.Timer _timer;

        public Action<AsyncTimer> Callback;

        public AsyncTimer(string name)
        {
            _name = name;
        }

        public void CreateTimer(int ms)
        {
            run(ms, System.Threading.Timeout.Infinite);
        }

        public void Start(int ms)
        {
            run(ms, ms);
        }

        public void Stop()
        {
            lock (this) {
                if (_timer != null) {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void run(int dueMs, int periodMs)
        {
            Stop();
            lock (this) {
                _timer = new System.Threading.Timer(fire, null, dueMs, periodMs);
            }
        }

        private void fire(object state)
        {
            var callback = Callback;
            if (callback == null) {
                return;
            }
            try {
                callback(this);
            } catch (Exception e) {
                DBG.w(string.Format("Timer {0} callback failed", _name));
                Janus.Debug.Debug.LogException(e);
            }
        }
    }
}
