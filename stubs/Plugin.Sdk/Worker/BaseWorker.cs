// Stand-in for the maker's worker base (Awesome.Worker.Base): a named timer worker; Elapsed runs once right after Start and then every interval.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly object _sync = new object();
        private Timer _timer;
        private bool _disposed;

        protected BaseWorker(string name, TimeSpan interval, ILogger logger)
        {
            Name = name;
            Interval = interval;
            Logger = (logger ?? Log.Logger).ForContext("Worker", name);
        }

        public string Name { get; }

        public TimeSpan Interval { get; }

        protected ILogger Logger { get; }

        public abstract void Elapsed();

        public void Start()
        {
            lock (_sync)
            {
                if (_disposed || _timer != null)
                {
                    return;
                }

                _timer = new Timer(OnTimer, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }

            Logger.Information("Воркер {Name} запущен, интервал {Interval}", Name, Interval);
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_timer == null)
                {
                    return;
                }

                _timer.Dispose();
                _timer = null;
            }

            Logger.Information("Воркер {Name} остановлен", Name);
        }

        private void OnTimer(object state)
        {
            try
            {
                Elapsed();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ошибка в воркере {Name}: {ErMsg}", Name, ex.Message);
            }

            lock (_sync)
            {
                // the next run is planned only after this one ends, so runs never overlap
                _timer?.Change(Interval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
            }

            Stop();
            GC.SuppressFinalize(this);
        }
    }
}
