/*
 * Lets a signed-in user choose one of their members as the patient and book the work-schedule slot
 * given by WorkScheduleId. Shell navigation fills the slot id and the doctor, center and time
 * labels through the query properties. Each time the page appears it loads the members, and that
 * result decides what the single action button does. OnBookClicked then sends the user to login,
 * to profile editing, or to the booking call, and on success passes the details on to the
 * appointment card page.
 */
using PrineVex.Models;
using PrineVex.Services;

namespace PrineVex.Pages;

[QueryProperty(nameof(WorkScheduleId), "workScheduleId")]
[QueryProperty(nameof(DoctorName), "doctorName")]
[QueryProperty(nameof(CenterTitle), "centerTitle")]
[QueryProperty(nameof(WhenText), "whenText")]
public partial class BookingPage : ContentPage
{
    private readonly QuarezaApiClient _api;
    private readonly SessionService _session;
    /// <summary>
    /// These hold the tapped member and its Border, so the previous highlight can be reset when
    /// another member is tapped.
    /// </summary>
    private MemberOutput? _selectedMember;
    private Border? _selectedBorder;
    /// <summary>
    /// LoadMembersAsync sets this when the member list comes back empty; the action button then
    /// opens the self profile editor instead of booking.
    /// </summary>
    private bool _needsProfile;

    public long WorkScheduleId { get; set; }

    /// <summary>
    /// The value lives in the label text, so the navigation value shows at once and is read back
    /// later for the card parameters.
    /// </summary>
    public string DoctorName
    {
        get => DoctorLabel.Text ?? "";
        set => DoctorLabel.Text = value;
    }

    public string CenterTitle
    {
        get => CenterLabel.Text ?? "";
        set => CenterLabel.Text = value;
    }

    public string WhenText
    {
        get => WhenLabel.Text ?? "";
        set => WhenLabel.Text = value;
    }

    public BookingPage(QuarezaApiClient api, SessionService session)
    {
        InitializeComponent();
        _api = api;
        _session = session;
    }

    /// <summary>
    /// This runs on every appearance, so returning from login or profile editing reloads the member
    /// list.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadMembersAsync();
    }

    private async Task LoadMembersAsync()
    {
        // When signed out, no API call is made; the enabled button leads to the login page.
        if (!_session.IsSignedIn)
        {
            EmptyLabel.Text = "برای ثبت نوبت وارد حساب خود شوید.";
            ActionButton.Text = "ورود به حساب";
            ActionButton.IsEnabled = true;
            return;
        }

        SetBusy(true);
        var result = await _api.GetMembersAsync();
        SetBusy(false);

        // On failure the list, button and _needsProfile keep their earlier state.
        if (!result.Result)
        {
            ShowMessage(result.Message);
            return;
        }
        HideMessage();

        // Null data counts as an empty list, which takes the profile-completion branch.
        var members = result.Data ?? [];
        MemberList.ItemsSource = members;

        ActionButton.Text = "ثبت نوبت";
        if (members.Count == 0)
        {
            EmptyLabel.Text = "برای ثبت نوبت، ابتدا مشخصات خود را کامل کنید.";
            ActionButton.Text = "تکمیل مشخصات";
            ActionButton.IsEnabled = true;
            _needsProfile = true;
        }
        else
        {
            _needsProfile = false;
        }
    }

    private void OnMemberTapped(object? sender, TappedEventArgs e)
    {
        // Taps are ignored unless the sender is a Border bound to a MemberOutput.
        if (sender is not Border border || border.BindingContext is not MemberOutput member) return;

        if (_selectedBorder is not null)
        {
            _selectedBorder.BackgroundColor = (Color)Application.Current!.Resources["Surface"];
            _selectedBorder.Stroke = (Color)Application.Current!.Resources["Line"];
        }
        _selectedMember = member;
        _selectedBorder = border;
        border.BackgroundColor = (Color)Application.Current!.Resources["PrimarySoft"];
        border.Stroke = (Color)Application.Current!.Resources["Primary"];
        ActionButton.IsEnabled = true;
    }

    private async void OnBookClicked(object? sender, EventArgs e)
    {
        // The checks run in order: sign-in first, then the missing profile, then whether a member
        // is selected.
        if (!_session.IsSignedIn)
        {
            await Shell.Current.GoToAsync("LoginPage");
            return;
        }

        if (_needsProfile)
        {
            await Shell.Current.GoToAsync("MemberEditPage?mode=self");
            return;
        }
        if (_selectedMember is null)
        {
            ShowMessage("بیمار را انتخاب کنید.");
            return;
        }

        SetBusy(true);
        // The button stays disabled while the request is pending, so a second tap cannot send a
        // duplicate booking.
        ActionButton.IsEnabled = false;
        var result = await _api.BookAsync(WorkScheduleId, _selectedMember.MemberId);
        SetBusy(false);
        ActionButton.IsEnabled = true;

        // A successful result with no data also counts as failure; a blank message falls back to a
        // generic reason.
        if (!result.Result || result.Data is null)
        {
            // برای اینکه بیمار قطعاً علت عدم ثبت را ببیند:
            //  ۱) یک پیغام-پنجرهٔ واضح (تأیید می‌خواهد، نمی‌تواند از دستش بیفتد)،
            //  ۲) به‌علاوه نوار پیغام قرمز پایین صفحه.
            var reason = string.IsNullOrWhiteSpace(result.Message)
                ? "دلیل مشخص نشد."
                : result.Message;
            ShowMessage(reason);
            await DisplayAlert("ثبت نوبت انجام نشد", reason, "باشه");
            return;
        }

        HideMessage();
        // Every value goes to the card page as a string, and the appointment id is passed as the
        // tracking value.
        await Shell.Current.GoToAsync("AppointmentCardPage", new Dictionary<string, object?>
        {
            ["tracking"] = result.Data.AppointmentId.ToString(),
            ["doctor"] = DoctorName,
            ["center"] = CenterTitle,
            ["patient"] = _selectedMember.FullName,
            ["when"] = WhenText,
            ["amount"] = result.Data.Amount.ToString()
        });
    }

    private void SetBusy(bool busy)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
    }

    private void ShowMessage(string? message)
    {
        MessageLabel.Text = message;
        // A null or whitespace message hides the label, so ShowMessage then acts like HideMessage.
        MessageLabel.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private void HideMessage() => MessageLabel.IsVisible = false;
}
