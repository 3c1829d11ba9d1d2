/*
 * Android launcher activity for the MAUI app. It passes the result of the consent request started
 * by OtpAutoFillService back to that service.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace PrineVex;

/// <summary>
/// These configuration changes are handled without recreating the activity. SingleTop reuses an
/// instance that is already on top.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme",
          MainLauncher = true,
          LaunchMode = LaunchMode.SingleTop,
          ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation |
                                  ConfigChanges.UiMode | ConfigChanges.ScreenLayout |
                                  ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        // Only results with the consent request code go on to the service. Other results get the
        // base handling only.
        if (requestCode == PrineVex.Platforms.Android.OtpAutoFillService.ConsentRequestCode)
            PrineVex.Platforms.Android.OtpAutoFillService.HandleConsentResult(resultCode, data);
    }
}
