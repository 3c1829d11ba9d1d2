using System.Text.RegularExpressions;
using ApiServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Phone;
using PrineVex.Services;

// The app's statics (Application.Current, the dispatcher, Preferences) are one a process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrineVex.Tests;

/// <summary>
/// Each test gets a fresh API stand-in on the app's own address and a phone with empty storage,
/// and drives the app through the phone's commands as a person would.
/// </summary>
public abstract class AppTest : IAsyncLifetime
{
    protected const string SeededMobile = "09121234567";

    private readonly string _storage = Path.Combine(Path.GetTempPath(), $"phone-{Guid.NewGuid():N}.json");
    private PhoneHost? _phone;

    static AppTest()
    {
        // The test thread blocks on a pool thread while the phone works; with two cores the pool
        // would then be slow to run the app's timer and HTTP callbacks, and the phone's wait for
        // idle could end before they arrive.
        ThreadPool.SetMinThreads(16, 16);
    }

    protected WebApplication Server { get; private set; } = null!;
    protected string Screen { get; private set; } = "";
    protected PhoneHost Phone => _phone!;
    protected Store Store => Server.Services.GetRequiredService<Store>();

    public Task InitializeAsync() => StartServerAsync();

    public async Task DisposeAsync()
    {
        _phone?.Stop();
        await StopServerAsync();
        File.Delete(_storage);
    }

    protected async Task StartServerAsync()
    {
        Server = ApiServerApp.Create(["--urls", BrandConfig.Load().ApiBaseUrl]);
        await Server.StartAsync();
    }

    protected async Task StopServerAsync()
    {
        await Server.StopAsync();
        await Server.DisposeAsync();
    }

    /// <summary>Starts the app, or starts it again over the same storage, as a phone restart does.</summary>
    protected void StartPhone()
    {
        _phone?.Stop();
        _phone = PhoneHost.Start(_storage);
        Screen = _phone.Render();
    }

    protected string Do(string command) => Screen = Phone.Run(command);

    /// <summary>The number that the screen gives the first action whose line holds the text.</summary>
    protected int N(string text)
    {
        var line = Screen.Split('\n').FirstOrDefault(l => l.Contains(text) && l.Contains('['))
            ?? throw new Xunit.Sdk.XunitException($"'{text}' is not on the screen:\n{Screen}");
        return int.Parse(Regex.Match(line, @"\[(\d+)\]").Groups[1].Value);
    }

    protected string Code(string mobile) => Server.Services.GetRequiredService<SmsOutbox>().LastCode(mobile)!;

    /// <summary>Starts the app and signs in on the login gate.</summary>
    protected void SignIn(string mobile = SeededMobile)
    {
        StartPhone();
        Do($"type {N("09xxxxxxxxx")} {mobile}");
        Do("tap دریافت کد تایید");
        Do($"type {N("کد تایید")} {Code(mobile)}");
    }

    /// <summary>The page on top, read on the UI thread.</summary>
    protected T OnPage<T>(Func<ContentPage, T> read) => UiThread.Instance.Invoke(() => read((ContentPage)Phone.TopPage!));
}
