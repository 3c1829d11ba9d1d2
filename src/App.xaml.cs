using PrineVex.Pages;
using PrineVex.Services;

namespace PrineVex;

public partial class App : Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        // This loads the App.xaml resources. BuildLoginGate reads Resources["Primary"], which
        // would throw if this ran after it.
        InitializeComponent();
        _services = services;
    }

    /// <summary>
    /// Sign-in state is read only when the window is created. Later changes must go through
    /// EnterApp or ReturnToLogin.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
        => new Window(
            _services.GetRequiredService<SessionService>().IsSignedIn
                ? BuildShell()
                : BuildLoginGate());

    private Page BuildShell() =>
        _services.GetRequiredService<AppShell>();

    private Page BuildLoginGate()
    {
        // LoginPage is a ContentPage, so it has to be wrapped in a
        // NavigationPage to get something with a page stack at all.
        return new NavigationPage(_services.GetRequiredService<LoginPage>())
        {
            BarBackgroundColor = (Color)Resources["Primary"],
            BarTextColor = Colors.White,
        };
    }

    /// <summary>Switches the first window to the main shell.</summary>
    public void EnterApp()
    {
        // With no open window this does nothing. Only the first window is switched, even if others
        // exist.
        var window = Windows.FirstOrDefault();
        if (window != null) window.Page = BuildShell();
    }

    /// <summary>Puts the first window back at the login gate.</summary>
    public void ReturnToLogin()
    {
        var window = Windows.FirstOrDefault();
        if (window != null) window.Page = BuildLoginGate();
    }
}
