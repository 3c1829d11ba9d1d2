/*
 * Shows the signed-in user's appointments in a list, split by chips into upcoming, past and
 * cancelled. LoadAsync fetches the full set into _all when the page appears, on pull-to-refresh,
 * and after a successful cancel or score. ApplyFilter then rebuilds the bound _visible collection
 * from _all using the current _filter. The cancel and score handlers take the appointment from the
 * tapped button's CommandParameter, ask the user, call the API with its WorkScheduleId and report
 * the result in an alert.
 */
using System.Collections.ObjectModel;
using PrineVex.Models;
using PrineVex.Services;

namespace PrineVex.Pages;

/// <summary>
/// «نوبت‌های من» — فهرست سبک نوبت‌های بادفتر، با تب‌های پیش‌رو/گذشته/لغوشده. لغو نوبت
/// (با انتخاب مسیر بازپرداخت) و امتیاز به نوبت پیشنهاد داده می‌شود.
/// </summary>
public partial class MyAppointmentsPage : ContentPage
{
    private enum Filter { Upcoming, Past, Cancelled }

    private readonly QuarezaApiClient _api;
    private readonly SessionService _session;
    /// <summary>
    /// Bound once as the list's ItemsSource, so it is cleared and refilled in place rather than
    /// replaced.
    /// </summary>
    private readonly ObservableCollection<AppointmentOutput> _visible = new();
    private List<AppointmentOutput> _all = new();
    /// <summary>
    /// Starts at the enum default, Upcoming, so that chip is selected when the page opens.
    /// </summary>
    private Filter _filter;

    public MyAppointmentsPage(QuarezaApiClient api, SessionService session)
    {
        InitializeComponent();
        _api = api;
        _session = session;
        AppointmentList.ItemsSource = _visible;
        BuildFilterChips();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async void OnRefreshing(object sender, EventArgs e)
    {
        await LoadAsync();
        Refresher.IsRefreshing = false;
    }

    private async Task LoadAsync()
    {
        // When signed out, the list is emptied through ApplyFilter first, and then the label is
        // set. This order matters because ApplyFilter writes its own empty text, which the sign-in
        // prompt must overwrite.
        if (!_session.IsSignedIn)
        {
            _all = new List<AppointmentOutput>();
            ApplyFilter();
            EmptyLabel.Text = "برای دیدن نوبت‌ها وارد حساب خود شوید.";
            return;
        }

        SetBusy(true);
        var result = await _api.GetMyAppointmentsAsync();
        SetBusy(false);
        // On failure, _all keeps the previous data and the visible list is left as it was.
        if (!result.Result)
        {
            ShowMessage(result.Message);
            return;
        }

        HideMessage();
        // A null Data with a successful result is treated as no appointments.
        _all = result.Data ?? new List<AppointmentOutput>();
        ApplyFilter();
    }

    private void BuildFilterChips()
    {
        FilterChips.Children.Clear();
        AddChip("پیش‌رو", Filter.Upcoming);
        AddChip("گذشته", Filter.Past);
        AddChip("لغوشده", Filter.Cancelled);
    }

    private void AddChip(string title, Filter filter)
    {
        var button = new Button
        {
            Text = title,
            FontSize = 13,
            HeightRequest = 34,
            Padding = new Thickness(16, 0),
            CornerRadius = 17
        };
        ApplyChipStyle(button, filter == _filter);
        button.Clicked += (_, _) =>
        {
            _filter = filter;
            // Restyles every chip, marking only the clicked one as selected by reference
            // comparison.
            foreach (var child in FilterChips.Children.OfType<Button>())
                ApplyChipStyle(child, ReferenceEquals(child, button));
            ApplyFilter();
        };
        FilterChips.Children.Add(button);
    }

    private static void ApplyChipStyle(Button button, bool isSelected)
    {
        // Requires the Primary, Surface, InkMuted and Line color resources to exist in the
        // application resources, because each is read by key and cast to Color.
        var resources = Application.Current!.Resources;
        button.BackgroundColor = isSelected
            ? (Color)resources["Primary"]
            : (Color)resources["Surface"];
        button.TextColor = isSelected ? Colors.White : (Color)resources["InkMuted"];
        button.BorderColor = (Color)resources["Line"];
        button.BorderWidth = isSelected ? 0 : 1;
    }

    private void ApplyFilter()
    {
        // The default arm covers Cancelled.
        IEnumerable<AppointmentOutput> filtered = _filter switch
        {
            Filter.Upcoming => _all.Where(a => a.IsUpcoming),
            Filter.Past => _all.Where(a => a.IsPast),
            _ => _all.Where(a => a.IsCancelled),
        };

        // پیش‌رو: نزدیک‌ترین زودترین؛ گذشته/لغوشده: تازه‌ترین اول.
        filtered = _filter == Filter.Upcoming
            ? filtered.OrderBy(a => a.QueueDateTime ?? DateTime.MaxValue)
            : filtered.OrderByDescending(a => a.QueueDateTime ?? DateTime.MinValue);

        // A null QueueDateTime sorts last in every tab. It becomes MaxValue in the ascending
        // upcoming order and MinValue in the descending past and cancelled order.
        _visible.Clear();
        foreach (var appointment in filtered)
            _visible.Add(appointment);

        EmptyLabel.Text = "نوبتی در این دسته ندارید.";
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.CommandParameter is not AppointmentOutput appointment)
            return;

        bool chooseWallet;
        // Only a positive refund offers a choice between wallet and bank. Otherwise a plain
        // confirmation is shown, with chooseWallet set to false.
        if (appointment.RefundAmount > 0)
        {
            var choice = await DisplayActionSheet(
                $"مبلغ {appointment.RefundAmount:N0} ریال کجا برگردد؟",
                "انصراف", null, "کیف پول (آنی)", "حساب بانکی (۷۲ ساعت کاری)");
            // Null is returned when the sheet is dismissed without a choice.
            if (choice is null or "انصراف")
                return;

            // The refund route is taken from the prefix of the chosen label.
            chooseWallet = choice.StartsWith("کیف پول");
        }
        else
        {
            var confirmed = await DisplayAlert(
                "لغو نوبت", $"نوبت {appointment.WhenFull} لغو شود؟", "بله", "خیر");
            if (!confirmed)
                return;

            chooseWallet = false;
        }

        SetBusy(true);
        var result = await _api.CancelAsync(appointment.WorkScheduleId, chooseWallet);
        SetBusy(false);

        // A success with a blank message gets a default text. A failure shows the server message
        // unchanged.
        await DisplayAlert(
            result.Result ? "انجام شد" : "لغو نوبت انجام نشد",
            result.Result && string.IsNullOrWhiteSpace(result.Message) ? "نوبت لغو شد." : result.Message,
            "باشه");

        // Reloads so the cancelled appointment moves to the cancelled tab.
        if (result.Result)
            await LoadAsync();
    }

    private async void OnScoreClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.CommandParameter is not AppointmentOutput appointment)
            return;

        var choice = await DisplayActionSheet(
            $"امتیاز شما به ویزیت {appointment.DoctorName}",
            "انصراف", null, "۵ - عالی", "۴ - خوب", "۳ - متوسط", "۲ - ضعیف", "۱ - بد");
        if (choice is null or "انصراف")
            return;

        // Maps the Persian digit at the start of the chosen label to an ASCII digit string. For
        // example, "۴ - خوب" becomes "4".
        var stars = choice[0] switch
        {
            '۵' => "5", '۴' => "4", '۳' => "3", '۲' => "2", '۱' => "1", _ => ""
        };
        // Any other first character yields an empty string, and nothing is sent.
        if (stars.Length == 0)
            return;

        SetBusy(true);
        var result = await _api.SetScoreAsync(appointment.WorkScheduleId, stars);
        SetBusy(false);

        await DisplayAlert(
            result.Result ? "ثبت شد" : "ثبت امتیاز انجام نشد",
            result.Result && string.IsNullOrWhiteSpace(result.Message) ? "امتیاز شما ثبت شد." : result.Message,
            "باشه");

        if (result.Result)
            await LoadAsync();
    }

    private void SetBusy(bool busy)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
    }

    private void ShowMessage(string message)
    {
        MessageLabel.Text = message;
        // A blank message hides the label instead of showing an empty line.
        MessageLabel.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private void HideMessage() => MessageLabel.IsVisible = false;
}
