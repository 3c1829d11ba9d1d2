/*
 * Checks single rules of the app's models and services without driving the UI. It covers the API
 * client's failure results, the display properties of doctor, slot and appointment outputs, the
 * brand base address, and the config service's change event. HTTP is faked by Answer, a handler
 * that builds one kind of response for every request, or by a port that was opened and then
 * released. StatusColourTests starts the phone, because status colours come from the running app's
 * resources.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Phone;
using PrineVex.Models;
using PrineVex.Services;

namespace PrineVex.Tests;

/// <summary>The rules in the app's own code that the jobs rest on.</summary>
public class RuleTests
{
    [Theory]
    [InlineData("server down")]
    [InlineData("not json")]
    [InlineData("error status")]
    public async Task ApiClient_TurnsAFailedCallIntoAFailedResultWithAMessage(string failure)
    {
        // The cases are a refused connection, an OK answer with an HTML body, and a 500 with JSON.
        // Each must give Result false with a non-blank message, not an exception.
        var http = failure switch
        {
            "server down" => new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ClosedPort()}/") },
            "not json" => Answering(HttpStatusCode.OK, "<html>maintenance</html>", "text/html"),
            _ => Answering(HttpStatusCode.InternalServerError, "{}", "application/json")
        };
        var result = await new QuarezaApiClient(http, new SessionService()).GetCitiesAsync();
        Assert.False(result.Result);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }

    /// <summary>
    /// The cases show asterisk-separated parts, with the first non-blank one shown trimmed; with
    /// none, a dash is shown.
    /// </summary>
    [Theory]
    [InlineData("", "—")]
    [InlineData(" * شنبه 1405/09/22 10:00 * نوبت 1", "شنبه 1405/09/22 10:00")]
    [InlineData(" * * ", "—")]
    public void Doctor_FirstFreeDisplay_IsTheFirstNonBlankPart(string firstFree, string shown) =>
        Assert.Equal(shown, new DoctorOutput { FirstFreeAppointment = firstFree }.FirstFreeDisplay);

    /// <summary>
    /// One word gives its first letter. Two words give both first letters joined by a zero-width
    /// joiner. With three words the first is skipped, and an empty name gives a question mark.
    /// </summary>
    [Theory]
    [InlineData("", "؟")]
    [InlineData("رضایی", "ر")]
    [InlineData("دکتر رضایی", "د\u200Dر")]
    [InlineData("دکتر علی رضایی", "ع\u200Dر")]
    public void Doctor_Initials_SkipATitleOnlyBeforeTwoNames(string fullName, string initials) =>
        Assert.Equal(initials, new DoctorOutput { FullName = fullName }.Initials);

    /// <summary>
    /// A slot is selectable only when it is not reserved and its colour is empty or Primary;
    /// "warning" refuses it even when free.
    /// </summary>
    [Theory]
    [InlineData(false, "", true)]
    [InlineData(false, "Primary", true)]
    [InlineData(true, "", false)]
    [InlineData(false, "warning", false)]
    public void Slot_IsSelectable_OnlyFreeAndPrimary(bool reserved, string color, bool selectable) =>
        Assert.Equal(selectable, new SlotOutput { Reserved = reserved, Color = color }.IsSelectable);

    /// <summary>
    /// Blank lines are left out of the detail text, and HasDetails is true exactly when that text
    /// is non-empty.
    /// </summary>
    [Theory]
    [InlineData("", "", "")]
    [InlineData("", "کودکان", "گروه هدف: کودکان")]
    [InlineData("ناشتا", "کودکان", "توضیحات: ناشتا\nگروه هدف: کودکان")]
    public void Slot_DetailText_JoinsOnlyTheLinesThatHaveText(string description, string group, string detail)
    {
        var slot = new SlotOutput { Description = description, TargetGroupTitle = group };
        Assert.Equal(detail, slot.DetailText);
        Assert.Equal(detail.Length > 0, slot.HasDetails);
    }

    /// <summary>
    /// A blank day title is dropped together with its separator, not left as a leading dot.
    /// </summary>
    [Theory]
    [InlineData("شنبه", "1405/09/22", "10:00", "شنبه · 1405/09/22 · 10:00")]
    [InlineData("", "1405/09/22", "10:00", "1405/09/22 · 10:00")]
    public void Appointment_WhenFull_DropsBlankParts(string day, string date, string hour, string when) =>
        Assert.Equal(when, new AppointmentOutput { DayTitle = day, PersianDate = date, HourStart = hour }.WhenFull);

    [Theory]
    [InlineData("1405/09/21 10:54", "لغو شده در 1405/09/21 10:54")]
    [InlineData("", "این نوبت لغو شده است")]
    public void Appointment_CancelledLine_SaysWhenItIsKnown(string cancelledAt, string line) =>
        Assert.Equal(line, new AppointmentOutput { CancelledAt = cancelledAt }.CancelledLine);

    [Fact]
    public void BrandConfig_BaseAddressEndsInOneSlash()
    {
        // The address must end in exactly one slash so that relative request paths join cleanly.
        string url = BrandConfig.Load().ApiBaseUrl;
        Assert.EndsWith("/", url);
        Assert.False(url.EndsWith("//"));
    }

    [Fact]
    public async Task AppConfig_RaisesChangedOnlyWhenTheWalletFlagChanges()
    {
        // Each run gets its own temp storage file, deleted at the end.
        string storage = Path.Combine(Path.GetTempPath(), $"phone-{Guid.NewGuid():N}.json");
        DeviceStorage.Install(storage, typeof(App).Assembly);
        bool wallet = false;
        // The closure reads wallet on every request, so changing it alters the next answer. False,
        // then true, then true again gives 0, 1 and 1 changes, because the first answer matches
        // the starting value.
        var http = new HttpClient(new Answer(() => Json(HttpStatusCode.OK,
            $"{{\"result\":true,\"message\":\"\",\"data\":{{\"showWalletTab\":{(wallet ? "true" : "false")}}}}}",
            "application/json")))
        { BaseAddress = new Uri("http://app.test/") };
        var config = new AppConfigService(new QuarezaApiClient(http, new SessionService()));
        int changed = 0;
        config.Changed += () => changed++;

        await config.RefreshAsync();
        Assert.Equal(0, changed);
        wallet = true;
        await config.RefreshAsync();
        Assert.Equal(1, changed);
        await config.RefreshAsync();
        Assert.Equal(1, changed);
        File.Delete(storage);
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, and stopping the listener leaves nothing there, so
    /// a call to it is normally refused.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static HttpClient Answering(HttpStatusCode status, string body, string mediaType) =>
        new(new Answer(() => Json(status, body, mediaType))) { BaseAddress = new Uri("http://app.test/") };

    private static HttpResponseMessage Json(HttpStatusCode status, string body, string mediaType) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

    /// <summary>A server that gives one kind of answer, for the client's failure paths.</summary>
    private sealed class Answer(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The factory runs on each request, so every call gets a new response object.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer());
    }
}

/// <summary>Status colours come from the running app's resources.</summary>
public class StatusColourTests : AppTest
{
    [Theory]
    [InlineData("لغوشده", "DangerSoft", "Danger")]
    [InlineData("انجام\u200Cشده", "Ground", "InkMuted")]
    [InlineData("رزروشده", "OkSoft", "Ok")]
    public void Appointment_StatusColours_FollowTheStatus(string status, string background, string foreground)
    {
        // Starting the phone sets Application.Current, whose resources the colour properties are
        // compared against.
        StartPhone();
        var appointment = new AppointmentOutput { Status = status };
        var resources = Application.Current!.Resources;
        Assert.Equal(resources[background], appointment.StatusBackground);
        Assert.Equal(resources[foreground], appointment.StatusForeground);
    }
}
