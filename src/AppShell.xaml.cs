using PrineVex.Pages;
using PrineVex.Services;

namespace PrineVex;

public partial class AppShell : Shell
{
    /// <summary>
    /// Route of the wallet tab that is created and removed at runtime; it is not declared in
    /// AppShell.xaml.
    /// </summary>
    private const string WalletRoute = "wallet";

    private readonly AppConfigService _config;
    private readonly SessionService _session;
    private readonly QuarezaApiClient _api;

    /// <summary>
    /// Holds the wallet tab while it is shown and is null otherwise, so ApplyWalletTab can tell
    /// whether to add or remove it.
    /// </summary>
    private ShellContent? _walletTab;

    public AppShell(AppConfigService config, SessionService session, QuarezaApiClient api)
    {
        InitializeComponent();

        _config = config;
        _session = session;
        _api = api;

        // ثبت مسیرهای ناوبری (push navigation).
        Routing.RegisterRoute("LoginPage", typeof(LoginPage));
        Routing.RegisterRoute("DoctorsPage", typeof(DoctorsPage));
        Routing.RegisterRoute("SlotsPage", typeof(SlotsPage));
        Routing.RegisterRoute("BookingPage", typeof(BookingPage));
        Routing.RegisterRoute("AppointmentCardPage", typeof(AppointmentCardPage));
        Routing.RegisterRoute("MemberEditPage", typeof(MemberEditPage));

        // The shell is a singleton, so these subscriptions last for the app's lifetime and are
        // never removed.
        _config.Changed += OnConfigChanged;
        _api.Unauthorized += OnUnauthorized;
    }

    /// <summary>
    /// Applies the cached flag once more after the refresh, because RefreshAsync raises Changed
    /// only when the flag differs from the cached value.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _config.RefreshAsync();
        ApplyWalletTab();
    }

    /// <summary>
    /// Changed may be raised after an await on a non-UI thread, and the tab bar must be changed on
    /// the main thread.
    /// </summary>
    private void OnConfigChanged() => MainThread.BeginInvokeOnMainThread(ApplyWalletTab);

    private void ApplyWalletTab()
    {
        bool show = _config.ShowWalletTab;
        if (show && _walletTab == null)
        {
            _walletTab = new ShellContent
            {
                Title = "کیف پول",
                Route = WalletRoute,
                ContentTemplate = new DataTemplate(typeof(WalletPage)),
                Icon = new FontImageSource
                {
                    FontFamily = "FaSolid",
                    Glyph = "\uF09D",
                    Color = (Color)Application.Current!.Resources["InkMuted"],
                    Size = 20
                }
            };
            // Inserts the tab before the last tab, so with the three tabs in XAML it lands just
            // before profile; an empty bar gets index 0.
            int index = MainTabs.Items.Count > 0 ? MainTabs.Items.Count - 1 : 0;
            MainTabs.Items.Insert(index, _walletTab);
        }
        else if (!show && _walletTab != null)
        {
            MainTabs.Items.Remove(_walletTab);
            _walletTab = null;
        }
    }

    // توکن منقضی شد: به صفحهٔ ورود بازگردانده شود.
    private void OnUnauthorized()
    {
        // The session is already cleared, so the window goes back to the login gate, as sign-out
        // does, and back cannot reach the signed-in pages. Unauthorized may fire from several
        // failing calls at once, so this is skipped once the shell has left the window.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (Window?.Page != this)
                return;
            if (Application.Current is App app)
                app.ReturnToLogin();
        });
    }
}
