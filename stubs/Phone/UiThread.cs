// Stand-in for the phone's UI thread (Android's main looper): one thread with a work queue, a
// SynchronizationContext so that the pages' awaits come back to it, and MAUI's dispatcher over it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Phone;

public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _pending;
    private int _delayed;

    public static UiThread Instance { get; } = new();

    /// <summary>Runs on the UI thread after each work item that leaves the queue empty.</summary>
    public event Action? Drained;

    /// <summary>Work that a page left unhandled; a phone would crash, here it is reported.</summary>
    public event Action<Exception>? Failed;

    private UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "ui" };
        _thread.Start();
        DispatcherProvider.SetCurrent(this);
    }

    /// <summary>No queued or delayed UI work.</summary>
    public bool IsQuiet => Volatile.Read(ref _pending) == 0 && Volatile.Read(ref _delayed) == 0;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        Interlocked.Increment(ref _pending);
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Interlocked.Increment(ref _delayed);
        Task.Delay(delay).ContinueWith(_ =>
        {
            Dispatch(action);
            Interlocked.Decrement(ref _delayed);
        });
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    // Every thread gets the one UI dispatcher, as a phone has one UI thread.
    public IDispatcher? GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

    /// <summary>Runs a function on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (!IsDispatchRequired)
            return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return true; });

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
                if (Volatile.Read(ref _pending) == 1)
                    Drained?.Invoke();
            }
            catch (Exception e)
            {
                Failed?.Invoke(e);
            }
            finally
            {
                Interlocked.Decrement(ref _pending);
            }
        }
    }

    /// <summary>A dispatcher timer that really ticks, on the UI thread.</summary>
    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => ui.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            // A tick already queued when Stop ran is dropped, as a stopped timer raises nothing.
            if (_timer == null) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
