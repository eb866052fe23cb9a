// Stand-in for Silverlight's System.Windows.Threading: one UI thread that runs queued work, and
// timers that tick on it. Deployment.Current.Dispatcher and every element's Dispatcher are that one.
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        private static readonly Lazy<Dispatcher> _ui = new Lazy<Dispatcher>(() => new Dispatcher());
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        /// <summary>The plug-in's single UI dispatcher; its thread starts on first use.</summary>
        internal static Dispatcher UI => _ui.Value;

        private Dispatcher()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        private void Run()
        {
            // As on Silverlight's UI thread, asynchronous completions (WebClient's among them)
            // come back through the dispatcher.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            foreach (var work in _queue.GetConsumingEnumerable())
                RunSafely(work);
        }

        internal static void RunSafely(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                Application.ReportUnhandledException(ex);
            }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            _queue.Add(a);
            return new DispatcherOperation();
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            _queue.Add(() => d.DynamicInvoke(args));
            return new DispatcherOperation();
        }
    }

    public sealed class DispatcherOperation
    {
    }

    public sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _dispatcher.BeginInvoke(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (_dispatcher.CheckAccess())
            {
                d(state);
                return;
            }
            var done = new ManualResetEventSlim();
            _dispatcher.BeginInvoke(() =>
            {
                try
                {
                    d(state);
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
        }

        public override SynchronizationContext CreateCopy()
        {
            return new DispatcherSynchronizationContext(_dispatcher);
        }
    }

    public class DispatcherTimer
    {
        private Timer _timer;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            IsEnabled = true;
            var period = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            Timer timer = null;
            timer = new Timer(_ => Dispatcher.UI.BeginInvoke(() =>
            {
                if (IsEnabled && _timer == timer && Tick != null)
                    Tick(this, EventArgs.Empty);
            }), null, period, period);
            _timer = timer;
        }

        public void Stop()
        {
            IsEnabled = false;
            if (_timer != null)
                _timer.Dispose();
            _timer = null;
        }
    }
}
