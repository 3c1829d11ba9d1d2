// Stands in for the app's HTTP API server: builds the web app and maps every route the app calls.
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace ApiServer;

public static class ApiServerApp
{
    // A 1×1 transparent PNG: the real art (doctor photos, logo) is not part of the stand-in.
    private static readonly byte[] BlankPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=");

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        if (string.IsNullOrEmpty(config["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        // Quiet logs keep the SMS lines easy to spot; the listening address still shows.
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        // Persian stays readable in raw replies (curl) instead of \u escapes.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All));
        builder.Services.AddSingleton<SmsOutbox>();
        builder.Services.AddSingleton(sp => new Store(config["SeedPath"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"),
            config.GetValue("TokenLifetimeSeconds", 3600), sp.GetRequiredService<SmsOutbox>()));

        var app = builder.Build();
        // Loaded now so a broken seed stops start-up rather than the first request.
        var store = app.Services.GetRequiredService<Store>();

        app.MapGet("img/logo.png", () => Results.Bytes(BlankPng, "image/png"));
        var api = app.MapGroup("mobile-api");
        api.MapPost("auth/request-otp", (OtpInput? input) => store.RequestOtp(input?.Mobile));
        api.MapPost("auth/verify-otp", (OtpInput? input) => store.VerifyOtp(input?.Mobile, input?.Code));
        api.MapGet("app-config", () => Reply.Ok(store.Config));
        api.MapGet("cities", store.Cities);
        api.MapGet("filters", (string? city) => store.Filters(city));
        api.MapGet("doctors", (string? city, string? center, string? department, string? specialty, int? page, int? pageSize) =>
            store.Doctors(city, center, department, specialty, page ?? 1, pageSize ?? 20));
        api.MapGet("doctors/{personId:int}/photo", (int personId) =>
            store.HasDoctor(personId) ? Results.Bytes(BlankPng, "image/png") : Results.NotFound());
        api.MapGet("schedule/days", (int? chartId, int? personId, string? persianDate) => store.Days(chartId, personId, persianDate));
        api.MapGet("schedule/slots", (int? chartId, int? personId, string? persianDate) => store.Slots(chartId, personId, persianDate));

        // The filter runs before every handler below and leaves the token's account in Items.
        var user = api.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            string header = context.HttpContext.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || store.AccountOf(header[7..].Trim()) is not { } id)
                return Results.Unauthorized();
            context.HttpContext.Items["account"] = id;
            return await next(context);
        });
        static int Account(HttpContext http) => (int)http.Items["account"]!;
        user.MapGet("members", (HttpContext http) => store.Members(Account(http)));
        user.MapPost("members", (MemberInput? input, HttpContext http) => store.AddMember(Account(http), input ?? new()));
        user.MapGet("appointments", (HttpContext http) => store.Appointments(Account(http)));
        user.MapPost("appointments", (BookInput? input, HttpContext http) =>
            store.Book(Account(http), input?.WorkScheduleId ?? 0, input?.MemberId ?? 0));
        user.MapPost("appointments/{id:long}/cancel", (long id, CancelInput? input, HttpContext http) =>
            store.Cancel(Account(http), id, input?.RefundToWallet ?? true));
        user.MapPost("appointments/{id:long}/score", (long id, ScoreInput? input, HttpContext http) =>
            store.SetScore(Account(http), id, input?.Score));
        return app;
    }
}
