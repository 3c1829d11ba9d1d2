// Stand-in for the phone: does the host's part that Android and MAUI's platform handlers do on a
// device (start the app, give elements a handler, show alerts, deliver taps and typing), and no
// more. Pages, navigation and app logic all run in the app's own code and in MAUI's controls.
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace Phone;

public sealed class PhoneHost
{
    // Longer than the short delays the pages await (LoginPage waits 200 ms before verifying), which
    // neither the UI queue nor the HTTP count can see.
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

    private readonly UiThread _ui = UiThread.Instance;
    private readonly Screen _screen = new();
    private MauiContext _context = null!;
    private Page? _alertPage;

    private PhoneHost()
    {
    }

    public Window Window { get; private set; } = null!;

    /// <summary>The alert waiting for an answer, if any.</summary>
    public Alert? OpenAlert { get; private set; }

    /// <summary>Starts the app as Android does and waits until its first screen is idle.</summary>
    public static PhoneHost Start(string storagePath)
    {
        HttpActivity.Listen();
        DeviceStorage.Install(storagePath, typeof(PrineVex.MauiProgram).Assembly);
        var host = new PhoneHost();
        host._ui.Invoke(host.Boot);
        host.WaitIdle();
        return host;
    }

    private void Boot()
    {
        var mauiApp = PrineVex.MauiProgram.CreateMauiApp();
        _context = new MauiContext(new HostServices(mauiApp.Services, this));
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        Attach(app, new HostHandler<IApplication>());
        Window = (Window)app.CreateWindow(null);
        Attach(Window, new HostHandler<IWindow>());
        _ui.Drained += AfterWork;
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        AfterWork();
    }

    /// <summary>Stops this app instance from reacting to the UI thread; the next Start makes a new one.</summary>
    public void Stop() => _ui.Invoke(() => _ui.Drained -= AfterWork);

    /// <summary>The page on top: modal, navigation or Shell stack.</summary>
    public Page? TopPage
    {
        get
        {
            var page = Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page;
            return page switch
            {
                Shell shell => shell.CurrentPage,
                NavigationPage navigation => navigation.CurrentPage,
                _ => page
            };
        }
    }

    /// <summary>Runs one command, waits until the app is idle, and returns the screen.</summary>
    public string Run(string command)
    {
        var words = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return Render();
        string verb = words[0], rest = words.Length > 1 ? words[1].Trim() : "";
        string? note;
        if (verb == "wait")
            note = double.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out var seconds) && seconds >= 0
                ? Do(() => Thread.Sleep(TimeSpan.FromSeconds(seconds)))
                : "wait takes a number of seconds";
        else
            note = _ui.Invoke(() => Execute(verb, rest));
        WaitIdle();
        var screen = Render();
        return note == null ? screen : $"({note})\n{screen}";
    }

    public string Render() => _ui.Invoke(() => OpenAlert != null ? _screen.RenderAlert(OpenAlert) : _screen.Render(this));

    private string? Execute(string verb, string rest)
    {
        if (OpenAlert != null && verb != "answer")
            return "an alert is open: answer it first";
        switch (verb)
        {
            case "tap":
                return _screen.Find(rest) switch
                {
                    Button { IsEnabled: false } => "that button is disabled",
                    Button button => Do(button.SendClicked),
                    View view when Screen.Tappable(view) is { } tap => Do(() => SendTapped.Invoke(tap, [view, null])),
                    _ => "nothing to tap there"
                };
            case "type":
                var parts = rest.Split(' ', 2);
                if (_screen.Find(parts[0]) is not Entry entry)
                    return "no entry with that number";
                entry.Text = parts.Length > 1 ? parts[1] : "";
                return null;
            case "back":
                return Window.Page?.SendBackButtonPressed() == true ? null : "nothing to go back to";
            case "tab":
                if (Window.Page is not Shell { CurrentItem: { } bar } || _screen.FindTab(bar, rest) is not { } section)
                    return "no such tab";
                ((IShellItemController)bar).ProposeSection(section);
                return null;
            case "refresh":
                if (Find<RefreshView>(TopPage) is not { } refresher)
                    return "nothing to refresh here";
                refresher.IsRefreshing = true;
                return null;
            case "more":
                if (Find<CollectionView>(TopPage, c => c.RemainingItemsThreshold >= 0) is not { } list)
                    return "no list that loads more here";
                list.SendRemainingItemsThresholdReached();
                return null;
            case "answer":
                if (OpenAlert is not { } alert)
                    return "no alert is open";
                int index = int.TryParse(rest, out var n) ? n - 1 : alert.Buttons.ToList().FindIndex(b => b == rest);
                if (index < 0 || index >= alert.Buttons.Count)
                    return "no such button";
                OpenAlert = null;
                alert.Answer.SetResult(index);
                return null;
            default:
                return "commands: tap N|TEXT, type N TEXT, back, tab N|TITLE, refresh, more, answer N|TEXT, wait SECONDS, quit";
        }
    }

    private static string? Do(Action action)
    {
        action();
        return null;
    }

    /// <summary>Waits until no UI work is queued and no HTTP request is in flight, for a short while.</summary>
    public void WaitIdle()
    {
        var clock = Stopwatch.StartNew();
        var quietSince = clock.Elapsed;
        while (clock.Elapsed < IdleTimeout)
        {
            if (!_ui.IsQuiet || HttpActivity.InFlight > 0)
                quietSince = clock.Elapsed;
            else if (clock.Elapsed - quietSince >= Settle)
                return;
            Thread.Sleep(15);
        }
    }

    // ---- The platform's part after each piece of UI work -------------------

    private void AfterWork()
    {
        // A Shell tab's page is made by the platform when the tab is shown.
        if (Window.Page is Shell { CurrentPage: null } shell
            && shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();

        // Alerts are routed through the window once its page is attached, as the platform does
        // when the page gets its handler; Shell and NavigationPage keep no handler here, so that
        // their navigation runs inside the controls.
        if (Window.Page != _alertPage)
        {
            _alertPage = Window.Page;
            PageAttached.Invoke(Window, [Window, EventArgs.Empty]);
        }

        // A page without a handler keeps its alerts pending, so each page shown gets one.
        if (TopPage is ContentPage { Handler: null } page)
            Attach(page, new PageHandler());
    }

    private void Attach(IElement element, IElementHandler handler)
    {
        handler.SetMauiContext(_context);
        element.Handler = handler;
    }

    private Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var buttons = new[] { args.Accept, args.Cancel }.Where(b => b != null).ToList();
        return Ask(args.Title, args.Message, buttons)
            .ContinueWith(t => args.Accept != null && t.Result == 0, TaskContinuationOptions.ExecuteSynchronously);
    }

    private Task<string> ShowActionSheet(Page page, ActionSheetArguments args)
    {
        var buttons = args.Buttons.Append(args.Destruction).Append(args.Cancel).Where(b => b != null).ToList();
        return Ask(args.Title, "", buttons).ContinueWith(t => buttons[t.Result], TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>
    /// The answer runs the page's continuation inline, so that it is queued on the UI thread
    /// before the command ends and the wait for idle sees it.
    /// </summary>
    private Task<int> Ask(string title, string message, List<string> buttons)
    {
        var alert = new Alert(title ?? "", message ?? "", buttons, new TaskCompletionSource<int>());
        OpenAlert = alert;
        return alert.Answer.Task;
    }

    private static T? Find<T>(IVisualTreeElement? root, Func<T, bool>? match = null) where T : class
    {
        if (root == null) return null;
        if (root is T found && (match == null || match(found))) return found;
        return root.GetVisualChildren().Select(child => Find(child, match)).FirstOrDefault(f => f != null);
    }

    private static readonly MethodInfo SendTapped =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static readonly MethodInfo PageAttached =
        typeof(Window).GetMethod("OnPageHandlerChanged", BindingFlags.Instance | BindingFlags.NonPublic)!;

    public sealed record Alert(string Title, string Message, IReadOnlyList<string> Buttons, TaskCompletionSource<int> Answer);

    /// <summary>The app's services, plus the host's answers to DisplayAlert and DisplayActionSheet.</summary>
    private sealed class HostServices(IServiceProvider inner, PhoneHost host) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)host.ShowAlert,
            "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)host.ShowActionSheet,
            _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}.");
    }

    /// <summary>The platform view of the application and of a window is a plain object here.</summary>
    private sealed class HostHandler<T>() : ElementHandler<T, object>(new PropertyMapper<T>()) where T : class, IElement
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class PageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView>())
    {
        protected override object CreatePlatformView() => new();
    }
}

/// <summary>Counts the HTTP requests in flight, which System.Net.Http reports through DiagnosticListener.</summary>
internal sealed class HttpActivity : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
{
    private static int _inFlight;
    private static IDisposable? _subscription;

    public static int InFlight => Volatile.Read(ref _inFlight);

    public static void Listen() => _subscription ??= DiagnosticListener.AllListeners.Subscribe(new HttpActivity());

    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "HttpHandlerDiagnosticListener")
            listener.Subscribe(this);
    }

    public void OnNext(KeyValuePair<string, object?> value)
    {
        if (value.Key == "System.Net.Http.Request") Interlocked.Increment(ref _inFlight);
        else if (value.Key == "System.Net.Http.Response") Interlocked.Decrement(ref _inFlight);
    }

    public void OnCompleted()
    {
    }

    public void OnError(Exception error)
    {
    }
}
