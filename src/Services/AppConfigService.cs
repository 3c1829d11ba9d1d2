/*
 * Fetches app configuration flags from the API and caches them in Preferences. The getters return
 * the cached values, or their defaults, before or without a successful refresh. RefreshAsync
 * stores new values and raises Changed only when the wallet-tab flag changes.
 */
using PrineVex.Models;

namespace PrineVex.Services;

// مدیریت فلگ‌های app_configs: نمایش/عدم نمایش کیف پول، نمایش امتیاز،
// عنوان برنامه و تلفن پشتیبانی. مقادیر در Preferences کش می‌شوند.
public sealed class AppConfigService
{
    private const string ShowWalletKey = "quareza.cfg.show_wallet";
    private const string ShowScoreKey = "quareza.cfg.show_score";
    private const string AppTitleKey = "quareza.cfg.app_title";
    private const string SupportPhoneKey = "quareza.cfg.support_phone";

    private readonly QuarezaApiClient _api;

    public event Action? Changed;

    // آخرین تنظیمات دریافت‌شده از سرور.
    public AppConfigOutput Current { get; private set; } = new();

    public AppConfigService(QuarezaApiClient api)
    {
        _api = api;
    }

    public bool ShowWalletTab => Preferences.Get(ShowWalletKey, false);
    public bool ShowScore => Preferences.Get(ShowScoreKey, true);
    public string AppTitle => Preferences.Get(AppTitleKey, "نوبت\u200Cدهی");
    public string SupportPhone => Preferences.Get(SupportPhoneKey, "");

    public async Task RefreshAsync()
    {
        var result = await _api.GetAppConfigAsync();
        // A failed call or missing data leaves the cache and Current unchanged and raises nothing.
        if (!result.Result || result.Data == null)
            return;

        var cfg = result.Data;
        // This must run before the Preferences writes, because ShowWalletTab reads the cache. For
        // example, cached false and server true gives true.
        bool walletChanged = ShowWalletTab != cfg.ShowWalletTab;
        Current = cfg;

        Preferences.Set(ShowWalletKey, cfg.ShowWalletTab);
        Preferences.Set(ShowScoreKey, cfg.ShowScore);
        Preferences.Set(SupportPhoneKey, cfg.SupportPhone ?? "");
        // A blank title keeps the cached title or the default.
        if (!string.IsNullOrWhiteSpace(cfg.AppTitle))
            Preferences.Set(AppTitleKey, cfg.AppTitle);

        if (walletChanged)
            Changed?.Invoke();
    }
}
