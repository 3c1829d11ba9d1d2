using Android.Content;
using Android.Gms.Auth.Api.Phone;
using PrineVex.Services;

using static Android.OS.Build.VERSION;

namespace PrineVex.Platforms.Android;

/// <summary>
/// Android OTP auto-fill via the SMS User Consent API
/// (<see cref="SmsRetriever"/>). Starts a consent request when the OTP screen appears; a
/// broadcast receiver catches the retrieved-SMS broadcast and shows the system consent sheet.
/// From the consent result's message text the longest run of digits is taken as the code and
/// handed to the registered callback on the main thread.
/// </summary>
public sealed class OtpAutoFillService : IOtpAutoFill
{
    // Request code for the consent activity.
    internal const int ConsentRequestCode = 7011;

    /// <summary>
    /// Static so HandleConsentResult, called without an instance, can reach the callback of the
    /// current Start.
    /// </summary>
    private static Action<string>? _callback;
    private ConsentReceiver? _receiver;
    // The activity the receiver was registered on, so Stop unregisters it there even when another
    // activity is current by then.
    private global::Android.App.Activity? _registeredOn;

    public bool IsSupported => true;

    public void Start(Action<string> onCodeReceived)
    {
        // Stops any earlier request first, so only one receiver is registered and the old callback
        // is dropped.
        Stop();
        _callback = onCodeReceived;
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        if (activity == null)
            return;
        try
        {
            // A null sender accepts a one-time-code SMS from any number.
            SmsRetriever.GetClient(activity).StartSmsUserConsent(null);
            _receiver = new ConsentReceiver();
            var filter = new IntentFilter(SmsRetriever.SmsRetrievedAction);
            // The permission string limits senders to Google Play Services, so other apps cannot
            // inject a fake retrieved-SMS broadcast.
            ContextCompatRegister(activity, _receiver, filter);
            _registeredOn = activity;
        }
        catch
        {
            // On any failure the callback and receiver are cleared, so a half-started request
            // never fills in a code.
            Stop();
        }
    }

    public void Stop()
    {
        // Cleared before unregistering, so a consent result arriving later is dropped.
        _callback = null;
        if (_receiver == null)
            return;
        try
        {
            _registeredOn?.UnregisterReceiver(_receiver);
        }
        catch
        {
            // receiver may already be gone; nothing else to release
        }
        _receiver = null;
        _registeredOn = null;
    }

    private static void ContextCompatRegister(global::Android.App.Activity activity, BroadcastReceiver receiver,
        IntentFilter filter)
    {
        // Android 13+ requires an explicit export flag for receivers of other apps' broadcasts.
        if ((int)SdkInt >= 33)
            activity.RegisterReceiver(receiver, filter, "com.google.android.gms.auth.api.phone.permission.SEND", null, ReceiverFlags.Exported);
        else
            activity.RegisterReceiver(receiver, filter, "com.google.android.gms.auth.api.phone.permission.SEND", null);
    }

    internal static void HandleConsentResult(global::Android.App.Result resultCode, Intent? data)
    {
        // A cancelled or denied consent sheet returns without a code, and the field is left for
        // manual entry.
        if (resultCode != global::Android.App.Result.Ok || data == null)
            return;
        var message = data.GetStringExtra(SmsRetriever.ExtraSmsMessage) ?? "";
        var digits = ExtractCode(message);
        if (digits.Length > 0)
        {
            // The callback is read when the posted action runs, so a Stop in between means the
            // code is dropped.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => _callback?.Invoke(digits));
        }
    }

    /// <summary>Longest run of consecutive digits, e.g. "کد 12345 برای ثبت..." → "12345".</summary>
    private static string ExtractCode(string message)
    {
        var best = "";
        var current = "";
        foreach (var ch in message)
        {
            if (char.IsDigit(ch))
            {
                current = current + ch;
                // Only a strictly longer run replaces the best one, so on a tie the earliest run
                // wins; for example "12 34" gives "12".
                if (current.Length > best.Length)
                    best = current;
            }
            else
            {
                current = "";
            }
        }
        return best;
    }

    private sealed class ConsentReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context? context, Intent? intent)
        {
            if (intent?.Action != SmsRetriever.SmsRetrievedAction)
                return;
            var extras = intent.Extras;
            if (extras == null)
                return;
            if (extras.Get(SmsRetriever.ExtraStatus) is not global::Android.Gms.Common.Apis.Statuses status)
                return;
            if (status.StatusCode != global::Android.Gms.Common.Apis.CommonStatusCodes.Success)
                return;
            if (extras.Get(SmsRetriever.ExtraConsentIntent) is not Intent consentIntent)
                return;

            // Present Google's consent sheet; the user picks an OTP suggestion there.
            try
            {
                // Needs an activity to be in the foreground; if none is present, nothing happens
                // and this broadcast is lost.
                Microsoft.Maui.ApplicationModel.Platform.CurrentActivity?
                    .StartActivityForResult(consentIntent, ConsentRequestCode);
            }
            catch
            {
                // consent activity unavailable on this device
            }
        }
    }
}
