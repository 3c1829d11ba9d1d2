namespace PrineVex.Services;

/// <summary>
/// پیادهٔ بی‌عمل OTP auto-fill برای پلتفرم‌هایی که پشتیبانی نمی‌شوند.
/// کاربر کد پیامک را دستی وارد می‌کند.
/// </summary>
public sealed class NoOpOtpAutoFill : IOtpAutoFill
{
    /// <summary>
    /// False tells callers to skip auto-fill; Start never calls the callback.
    /// </summary>
    public bool IsSupported => false;

    public void Start(Action<string> onCodeReceived)
    {
    }

    public void Stop()
    {
    }
}
