/*
 * Runs a subclass's batch job on a repeating timer, but only on ticks whose local time of day
 * falls strictly between an initial and a final time. The constructor builds the timer from an
 * interval given in seconds and starts it when enabled. Each tick in the window stops the timer,
 * runs ExecuteBatch, raises ExecuteBatchEvent and starts the timer again. RestartTimer reapplies
 * the interval, and Dispose stops and releases the timer once.
 */
using System;
using System.Timers;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Helpers;
using Timer = System.Timers.Timer;

namespace TALVITRO.ProcessorAgent.BatchModel
{
    public abstract class BatchHandler : IDisposable
    {
        private readonly Timer _batchManagerTimer;
        protected TimeSpan _initialTime;
        protected TimeSpan _finalTime;
        protected int _interval;
        private TimeSpan _TimeResult;
        private TimeSpan _TimeToExecute;
        protected bool _enable;

        private readonly ILog _logger;
        private bool disposed;

        protected abstract void ExecuteBatch();

        protected abstract string BatchName();

        public event EventHandler ExecuteBatchEvent;

        protected BatchHandler(ILog pLogger, TimeSpan initialTime, TimeSpan finalTime, int interval, bool enable)
        {
            _logger = pLogger;
            _enable = enable;
            _initialTime = initialTime;
            _finalTime = finalTime;

            // The interval arrives in seconds and is stored in milliseconds for the timer, so 60
            // becomes 60000; 0 gives a zero interval, which System.Timers.Timer rejects.
            _interval = interval * 1000;
            _batchManagerTimer = new Timer(_interval);
            _batchManagerTimer.Elapsed += TimerElapsed;
            // A disabled handler keeps a stopped timer until RestartTimer runs with _enable true.
            if (enable) StartTimer();
        }

        private void StartTimer()
        {
            try
            {
                _batchManagerTimer.Start();
                var msg = string.Format("El proceso {0} \t se ha inicializado para ejecutarse a las {1}. Faltan {2} hrs. para su ejecucion.", BatchName(), _TimeToExecute, _TimeResult.TotalHours);
                _logger.LogInfo(msg);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            var now = DateTime.Now;
            // The time of day is cut to whole seconds and both bounds are exclusive, so a
            // 00:00:00–23:59:59 window skips ticks at exactly those two seconds.
            var nowSpan = new TimeSpan(now.Hour, now.Minute, now.Second);
            if ((nowSpan > _initialTime) && (nowSpan < _finalTime))
            {
                try
                {
                    if (_enable)
                    {
                        // Stopping first keeps a long batch from overlapping the next tick; the
                        // timer starts again even if the batch throws.
                        _batchManagerTimer.Stop();
                        ExecuteBatch();
                        // Lanzo el evento
                        var handler = ExecuteBatchEvent;
                        // Subscribers are called only after ExecuteBatch returns without throwing.
                        if (handler != null)
                        {
                            handler(this, EventArgs.Empty);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the batch or from subscribers are logged and not rethrown, so
                    // they never escape the timer's Elapsed callback.
                    _logger.LogError(ex.ToString());
                }
                finally
                {
                    if (_enable)
                        _batchManagerTimer.Start();
                }
            }
        }

        public void RestartTimer()
        {
            try
            {
                _batchManagerTimer.Stop();
                _batchManagerTimer.Interval = _interval;
                if (_enable)
                {
                    _batchManagerTimer.Start();
                }
                else
                {
                    _logger.LogInfo(String.Format("El proceso Batch {0} \t se ha deshabilitado.", BatchName()));
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        ~BatchHandler()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // The disposed flag turns any later call into a no-op.
            if (!disposed)
            {
                _batchManagerTimer.Stop();
                _batchManagerTimer.Dispose();
            }
            disposed = true;
        }
    }
}
