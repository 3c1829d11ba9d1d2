using System.Net.Http.Json;
using System.Text.Json;

using PrineVex.Models;

namespace PrineVex.Services;

/// <summary>
/// Thin client over the PrineVex Service API, using bearer-token authentication.
/// Authenticated calls carry <c>Authorization: Bearer</c>, and the server takes the member
/// from the token. On 401 the session is cleared and <see cref="Unauthorized"/> fires
/// so the shell can route to login. Never crashes: network / parse failures become
/// <see cref="ApiResult{T}.Failed"/>.
/// </summary>
public sealed class QuarezaApiClient
{
    private readonly HttpClient _http;
    private readonly SessionService _session;

    public QuarezaApiClient(HttpClient http, SessionService session)
    {
        _http = http;
        _session = session;
    }

    /// <summary>Fired when an authenticated call comes back 401 (token invalid/expired) or no token is stored.</summary>
    public event Action? Unauthorized;

    // ---- Auth -----------------------------------------------------------

    public Task<ApiResult<RequestOtpOutput>> RequestOtpAsync(string mobile) =>
        PostAsync<RequestOtpInput, RequestOtpOutput>("mobile-api/auth/request-otp",
            new RequestOtpInput { Mobile = mobile }, authenticated: false);

    public Task<ApiResult<VerifyOtpOutput>> VerifyOtpAsync(string mobile, string code) =>
        PostAsync<VerifyOtpInput, VerifyOtpOutput>("mobile-api/auth/verify-otp",
            new VerifyOtpInput { Mobile = mobile, Code = code }, authenticated: false);

    // ---- App config & cities --------------------------------------------

    public Task<ApiResult<AppConfigOutput>> GetAppConfigAsync() =>
        GetAsync<AppConfigOutput>("mobile-api/app-config", authenticated: false);

    public Task<ApiResult<List<CityOutput>>> GetCitiesAsync() =>
        GetAsync<List<CityOutput>>("mobile-api/cities", authenticated: false);

    // ---- Search ---------------------------------------------------------

    public Task<ApiResult<FiltersOutput>> GetFiltersAsync(string city) =>
        GetAsync<FiltersOutput>($"mobile-api/filters?city={Uri.EscapeDataString(city ?? "")}", authenticated: false);

    public Task<ApiResult<DoctorListOutput>> GetDoctorsAsync(string city, string center,
        string department, string specialty, int page = 1, int pageSize = 20) =>
        GetAsync<DoctorListOutput>(
            $"mobile-api/doctors?city={Uri.EscapeDataString(city ?? "")}&center={Uri.EscapeDataString(center ?? "")}" +
            $"&department={Uri.EscapeDataString(department ?? "")}&specialty={Uri.EscapeDataString(specialty ?? "")}" +
            $"&page={page}&pageSize={pageSize}", authenticated: false);

    // ---- Schedule -------------------------------------------------------

    public Task<ApiResult<List<VisitDayOutput>>> GetDaysAsync(int chartId, int personId, string? persianDate = null) =>
        GetAsync<List<VisitDayOutput>>($"mobile-api/schedule/days?chartId={chartId}&personId={personId}&persianDate={Uri.EscapeDataString(persianDate ?? "")}",
            authenticated: false);

    public Task<ApiResult<List<SlotOutput>>> GetSlotsAsync(int chartId, int personId, string persianDate) =>
        GetAsync<List<SlotOutput>>($"mobile-api/schedule/slots?chartId={chartId}&personId={personId}&persianDate={Uri.EscapeDataString(persianDate)}",
            authenticated: false);

    // ---- Members (bearer token) -----------------------------------------

    public Task<ApiResult<List<MemberOutput>>> GetMembersAsync() =>
        GetAsync<List<MemberOutput>>("mobile-api/members", authenticated: true);

    public Task<ApiResult<int>> AddMemberAsync(AddMemberInput input) =>
        PostAsync<AddMemberInput, int>("mobile-api/members", input, authenticated: true);

    // ---- Appointments (bearer token) ------------------------------------

    public Task<ApiResult<List<AppointmentOutput>>> GetMyAppointmentsAsync() =>
        GetAsync<List<AppointmentOutput>>("mobile-api/appointments", authenticated: true);

    public Task<ApiResult<BookAppointmentOutput>> BookAsync(long workScheduleId, int memberId) =>
        PostAsync<BookAppointmentInput, BookAppointmentOutput>("mobile-api/appointments",
            new BookAppointmentInput { WorkScheduleId = workScheduleId, MemberId = memberId }, authenticated: true);

    public Task<ApiResult<CancelEligibilityOutput>> GetCancelEligibilityAsync(long workScheduleId) =>
        GetAsync<CancelEligibilityOutput>($"mobile-api/appointments/{workScheduleId}/cancel-eligibility",
            authenticated: true);

    public Task<ApiResult<bool>> CancelAsync(long workScheduleId, bool refundToWallet) =>
        PostAsync<CancelAppointmentInput, bool>($"mobile-api/appointments/{workScheduleId}/cancel",
            new CancelAppointmentInput { RefundToWallet = refundToWallet }, authenticated: true);

    public Task<ApiResult<bool>> SetScoreAsync(long workScheduleId, string score) =>
        PostAsync<SetScoreInput, bool>($"mobile-api/appointments/{workScheduleId}/score",
            new SetScoreInput { Score = score }, authenticated: true);

    // ---- Transport ------------------------------------------------------

    /// <summary>
    /// Technical detail of the most recent failed call, so it can be shown on screen for diagnosis.
    /// </summary>
    public static string? LastTechnicalError { get; private set; }

    /// <summary>Builds a failed result and records its technical detail.</summary>
    /// <param name="message">Farsi text shown to the user.</param>
    /// <param name="technical">Developer-facing detail (exception type/message, status code,
    /// content type, body preview) — always captured regardless of build configuration.</param>
    private static ApiResult<T> Failed<T>(string message, string? technical = null)
    {
        LastTechnicalError = technical;
#if DEBUG
        System.Diagnostics.Debug.WriteLine($"[QuarezaApi] {technical}");
#endif
        return new ApiResult<T> { Result = false, Message = message };
    }

    private static string Truncate(string value, int max) =>
        string.IsNullOrEmpty(value) || value.Length <= max ? (value ?? "") : value[..max] + "…";

    private async Task<ApiResult<T>> GetAsync<T>(string path, bool authenticated)
    {
        return await SendAsync<T>(() => new HttpRequestMessage(HttpMethod.Get, path), authenticated);
    }

    private async Task<ApiResult<TOut>> PostAsync<TIn, TOut>(string path, TIn body, bool authenticated)
    {
        return await SendAsync<TOut>(() => new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body),
        }, authenticated);
    }

    private async Task<ApiResult<T>> SendAsync<T>(Func<HttpRequestMessage> build, bool authenticated)
    {
        try
        {
            using var request = build();
            if (authenticated)
            {
                var token = await _session.GetTokenAsync();
                if (string.IsNullOrEmpty(token))
                {
                    Unauthorized?.Invoke();
                    return Failed<T>("برای این بخش باید وارد حساب خود شوید.");
                }
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            using var response = await _http.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _session.SignOut();
                Unauthorized?.Invoke();
                return Failed<T>("نشست شما منقضی شده است. دوباره وارد شوید.");
            }

            if (!response.IsSuccessStatusCode)
            {
                var message = $"خطای سرور ({(int)response.StatusCode}). کمی بعد دوباره تلاش کنید.";
                return Failed<T>(message, $"HTTP {(int)response.StatusCode} {response.RequestMessage?.RequestUri}");
            }

            var raw = await response.Content.ReadAsStringAsync();
            var contentType = response.Content.Headers.ContentType?.MediaType ?? "نامشخص";
            try
            {
                var result = JsonSerializer.Deserialize<ApiResult<T>>(raw, JsonOptions.Default);
                return result ?? Failed<T>("پاسخ سرور قابل خواندن نبود.", "payload=null");
            }
            catch (JsonException parse)
            {
                return Failed<T>(
                    $"پاسخ سرور قابل خواندن نبود (نوع محتوا: {contentType}).",
                    $"JsonException: {parse.Message} | body[0..200]={Truncate(raw, 200)}");
            }
        }
        catch (TaskCanceledException)
        {
            return Failed<T>("پاسخی از سرور دریافت نشد. اتصال اینترنت را بررسی کنید.", "TaskCanceledException");
        }
        catch (HttpRequestException http)
        {
            // The underlying socket/DNS/TLS error is kept in LastTechnicalError so a real network
            // failure can be told apart from a backend business error.
            var inner = http.InnerException?.GetType().Name;
            var message = "ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کنید.";
            return Failed<T>(message, $"HttpRequestException: {http.Message} | inner={inner}: {http.InnerException?.Message}");
        }
        catch (Exception unexpected)
        {
            return Failed<T>(
                "خطای پیش‌بینی‌نشده رخ داد (" + unexpected.GetType().Name + ").",
                unexpected.GetType().FullName + ": " + unexpected.Message);
        }
    }
}
