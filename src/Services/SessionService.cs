using Microsoft.Maui.Storage;

namespace PrineVex.Services;

/// <summary>
/// Holds the Quareza user session: an opaque access token (persisted in secure storage) plus the
/// cached account snapshot (queueMemberId, mobile, first/last name — not the token) in ordinary
/// preferences. The token is cached in memory for the hot path after first read.
/// </summary>
public sealed class SessionService
{
    /// <summary>
    /// Keys are shared with preferences and secure storage; renaming one orphans values already
    /// stored on devices.
    /// </summary>
    private const string TokenKey = "quareza.access_token";
    private const string ExpiresAtKey = "quareza.expires_at";
    private const string QueueMemberIdKey = "quareza.queue_member_id";
    private const string MobileKey = "quareza.mobile";
    private const string FirstNameKey = "quareza.first_name";
    private const string LastNameKey = "quareza.last_name";
    private const string ProfileCompleteKey = "quareza.profile_complete";

    private string? _cachedToken;

    public int QueueMemberId => Preferences.Get(QueueMemberIdKey, 0);
    public string Mobile => Preferences.Get(MobileKey, "");
    public string FirstName => Preferences.Get(FirstNameKey, "");
    public string LastName => Preferences.Get(LastNameKey, "");
    public bool ProfileComplete => Preferences.Get(ProfileCompleteKey, false);
    public string FullName => (FirstName + " " + LastName).Trim();

    /// <summary>
    /// Stored with the "O" format, so RoundtripKind keeps it as UTC; a missing or unparsable value
    /// gives MinValue, which reads as expired.
    /// </summary>
    public DateTime ExpiresAtUtc =>
        DateTime.TryParse(Preferences.Get(ExpiresAtKey, ""), null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? dt
            : DateTime.MinValue;

    /// <summary>True when a non-expired session exists. A 401 at the API clears it (see <see cref="SignOut"/>).</summary>
    public bool IsSignedIn => QueueMemberId > 0 && ExpiresAtUtc > DateTime.UtcNow;

    public async Task<string?> GetTokenAsync()
    {
        // An empty cached string counts as absent, so secure storage is read again on the next
        // call.
        if (!string.IsNullOrEmpty(_cachedToken))
            return _cachedToken;
        try
        {
            _cachedToken = await SecureStorage.Default.GetAsync(TokenKey);
        }
        catch
        {
            // A secure storage read failure is treated as no token, which makes authenticated
            // calls fire Unauthorized.
            _cachedToken = null;
        }
        return _cachedToken;
    }

    public async Task SignInAsync(Models.VerifyOtpOutput result)
    {
        // Cached before the write, so the session still works for this process run if secure
        // storage throws.
        _cachedToken = result.AccessToken;
        try
        {
            await SecureStorage.Default.SetAsync(TokenKey, result.AccessToken);
        }
        catch
        {
            // Storage unavailable — fall back to in-memory only.
        }
        Preferences.Set(QueueMemberIdKey, result.QueueMemberId);
        Preferences.Set(MobileKey, result.Mobile);
        Preferences.Set(FirstNameKey, result.FirstName);
        Preferences.Set(LastNameKey, result.LastName);
        Preferences.Set(ProfileCompleteKey, result.ProfileComplete);
        // Expiry is computed from the device clock at sign-in, e.g. ExpiresInSeconds 3600 gives
        // now plus one hour in UTC.
        Preferences.Set(ExpiresAtKey, DateTime.UtcNow.AddSeconds(result.ExpiresInSeconds).ToString("O"));
    }

    public void UpdateName(string firstName, string lastName)
    {
        Preferences.Set(FirstNameKey, firstName);
        Preferences.Set(LastNameKey, lastName);
        // Saving a name marks the profile complete, whatever the name values are.
        Preferences.Set(ProfileCompleteKey, true);
    }

    public void SignOut()
    {
        _cachedToken = null;
        try
        {
            SecureStorage.Default.Remove(TokenKey);
        }
        catch
        {
        }
        // Every preference key is removed so IsSignedIn turns false even if the token removal
        // above failed.
        Preferences.Remove(QueueMemberIdKey);
        Preferences.Remove(MobileKey);
        Preferences.Remove(FirstNameKey);
        Preferences.Remove(LastNameKey);
        Preferences.Remove(ProfileCompleteKey);
        Preferences.Remove(ExpiresAtKey);
    }
}
