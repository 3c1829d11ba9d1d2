using Microsoft.Extensions.Logging;
using PrineVex.Models;
using PrineVex.Pages;
#if ANDROID
using PrineVex.Platforms.Android;
#endif
using PrineVex.Services;

namespace PrineVex;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that XAML and code use as FontFamily, for
                // example "FaSolid" for the tab icons.
                fonts.AddFont("YekanRegular.ttf", "Yekan");
                fonts.AddFont("YekanMedium.ttf", "YekanMedium");
                fonts.AddFont("YekanBold.ttf", "YekanBold");
                fonts.AddFont("FaSolid.ttf", "FaSolid");
            });

        // تنظیمات ایزولهٔ برند.
        var brand = BrandConfig.Load();
        builder.Services.AddSingleton(brand);
        // Set here because the static field has no access to the container; it must stay equal to
        // the HttpClient base address.
        DoctorOutput.ApiRoot = brand.ApiBaseUrl;

        builder.Services.AddSingleton<SessionService>();
        // پر کردن خودکار کد OTP از پیامک دستگاه (اندروید).
#if ANDROID
        builder.Services.AddSingleton<IOtpAutoFill, OtpAutoFillService>();
#else
        builder.Services.AddSingleton<IOtpAutoFill, NoOpOtpAutoFill>();
#endif
        // One shared HttpClient for the whole app; its base address keeps the trailing slash that
        // BrandConfig.Load adds, so relative paths are appended rather than replacing the last
        // segment.
        builder.Services.AddSingleton(sp => new HttpClient
        {
            BaseAddress = new Uri(sp.GetRequiredService<BrandConfig>().ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(30)
        });
        builder.Services.AddSingleton<QuarezaApiClient>();
        builder.Services.AddSingleton<AppConfigService>();

        // A singleton, so the same shell and its event subscriptions are reused for the whole app.
        builder.Services.AddSingleton<AppShell>();

        // Pages are transient, so every navigation builds a new page with fresh state.
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<CitiesPage>();
        builder.Services.AddTransient<DoctorsPage>();
        builder.Services.AddTransient<SlotsPage>();
        builder.Services.AddTransient<BookingPage>();
        builder.Services.AddTransient<AppointmentCardPage>();
        builder.Services.AddTransient<MyAppointmentsPage>();
        builder.Services.AddTransient<WalletPage>();
        builder.Services.AddTransient<ProfilePage>();
        builder.Services.AddTransient<MemberEditPage>();

        return builder.Build();
    }
}
