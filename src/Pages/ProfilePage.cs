/*
 * Builds the profile screen anew each time it appears: identity labels come from the session,
 * support rows from the configuration, and member cards from an API call that runs last. Tappable
 * rows and member cards are built in code from shared resource colours rather than markup. Button
 * handlers either navigate through Shell routes, passing a mode query to the member editor, or
 * sign out after confirmation and hand control to the App. The injected session is the shared
 * state that decides button visibility and whether the member fetch happens at all.
 */
using PrineVex.Models;
using PrineVex.Services;

namespace PrineVex.Pages;

/// <summary>
/// Identity screen: the signed-in user, the members they book for, quick access
/// to the user's own profile, the support phone and the guide. The support phone
/// and user guide URL come from the app configuration.
/// </summary>
public partial class ProfilePage : ContentPage
{
    private readonly QuarezaApiClient _api;
    private readonly SessionService _session;
    private readonly AppConfigService _config;

    public ProfilePage(QuarezaApiClient api, SessionService session, AppConfigService config)
    {
        InitializeComponent();
        _api = api;
        _session = session;
        _config = config;
    }

    /// <summary>
    /// Identity and support render synchronously before the awaited fetch, so they show while
    /// members load. Because this is async void, an exception from LoadMembersAsync is not caught
    /// here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        RenderIdentity();
        RenderSupport();
        await LoadMembersAsync();
    }

    private void RenderIdentity()
    {
        // This one flag drives the mobile text and the visibility of both the edit and sign-out
        // buttons.
        bool signedIn = _session.IsSignedIn;
        MobileLabel.Text = signedIn ? _session.Mobile : "وارد نشده‌اید";

        string name = _session.FullName;
        NameLabel.Text = string.IsNullOrWhiteSpace(name) ? "مشخصات تکمیل نشده" : name;
        // Initials are taken from a throwaway DoctorOutput that holds only FullName. A blank name
        // shows a placeholder glyph instead.
        AvatarLabel.Text = string.IsNullOrWhiteSpace(name)
            ? "؟"
            : new DoctorOutput { FullName = name }.Initials;

        EditSelfButton.IsVisible = signedIn;
        SignOutButton.IsVisible = signedIn;
    }

    /// <summary>
    /// Contact + guide entries sourced from the app configuration. The guide row
    /// only appears when a URL is configured.
    /// </summary>
    private void RenderSupport()
    {
        // OnAppearing runs on every visit, so without this clear the rows would pile up again each
        // time.
        SupportStack.Children.Clear();

        if (!string.IsNullOrWhiteSpace(_config.SupportPhone))
        {
            SupportStack.Children.Add(BuildActionRow(
                $"تماس با پشتیبانی: {_config.SupportPhone}",
                async () =>
                {
                    try
                    {
                        // If dialing throws, for example where the platform cannot place calls,
                        // the catch shows the number in an alert instead.
                        PhoneDialer.Default.Open(_config.SupportPhone);
                    }
                    catch
                    {
                        await DisplayAlert("تماس", _config.SupportPhone, "باشه");
                    }
                }));
        }

        // A null Current or a null GuideUrl both collapse to an empty string, so the guide row is
        // skipped.
        string guideUrl = _config.Current?.GuideUrl ?? "";
        if (!string.IsNullOrWhiteSpace(guideUrl))
        {
            SupportStack.Children.Add(BuildActionRow(
                "راهنمای استفاده",
                async () =>
                {
                    try
                    {
                        await Browser.Default.OpenAsync(guideUrl);
                    }
                    catch
                    {
                        await DisplayAlert("راهنما", guideUrl, "باشه");
                    }
                }));
        }

        VersionLabel.Text = $"نسخه {AppInfo.Current.VersionString}";
    }

    /// <summary>
    /// Uses the same Line, Surface and Ink resource keys as the member cards. A missing key makes
    /// the resource dictionary indexer throw.
    /// </summary>
    private View BuildActionRow(string text, Func<Task> action)
    {
        var row = new Border
        {
            Stroke = (Color)Application.Current!.Resources["Line"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current!.Resources["Surface"],
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(14, 12),
            Content = new Label
            {
                Text = text,
                FontSize = 13.5,
                TextColor = (Color)Application.Current!.Resources["Ink"]
            }
        };

        var tap = new TapGestureRecognizer();
        // The handler awaits the action. Both actions built above catch their own launcher
        // failures.
        tap.Tapped += async (_, _) => await action();
        row.GestureRecognizers.Add(tap);
        return row;
    }

    private async Task LoadMembersAsync()
    {
        // Clearing before the sign-in check means a signed-out view never shows cards left from an
        // earlier visit.
        MemberStack.Children.Clear();

        if (!_session.IsSignedIn)
        {
            NoMembersLabel.Text = "برای دیدن اعضا وارد حساب خود شوید.";
            NoMembersLabel.IsVisible = true;
            MemberCountLabel.Text = "";
            return;
        }

        SetBusy(true);
        var result = await _api.GetMembersAsync();
        SetBusy(false);

        // On failure the stack stays empty and the API message is shown.
        if (!result.Result)
        {
            ShowMessage(result.Message);
            return;
        }

        HideMessage();
        // A null Data is treated as an empty list, so the zero-member path below handles it.
        var members = result.Data ?? [];
        // The count is formatted into the label, e.g. 3 members gives "3 از ۱۰". Zero members
        // blanks the label, and the empty-state label appears instead.
        MemberCountLabel.Text = members.Count == 0 ? "" : $"{members.Count} از ۱۰";
        NoMembersLabel.IsVisible = members.Count == 0;
        // The text is always set. Visibility, decided just above, controls whether it shows.
        NoMembersLabel.Text = "هنوز عضوی اضافه نکرده‌اید.";

        foreach (MemberOutput member in members)
            MemberStack.Children.Add(BuildMemberCard(member));
    }

    private View BuildMemberCard(MemberOutput member)
    {
        var palette = Application.Current!.Resources;
        // The Iranian flag picks both the identifier and its caption. A blank identifier hides the
        // second label entirely.
        string code = member.Iranian ? member.NationalCode : member.HabitatCode;
        string codeLabel = member.Iranian ? "کد ملی" : "کد اتباع";

        return new Border
        {
            Stroke = (Color)palette["Line"],
            StrokeThickness = 1,
            BackgroundColor = (Color)palette["Surface"],
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(14, 12),
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label
                    {
                        Text = member.FullName,
                        FontFamily = "YekanMedium",
                        FontSize = 14,
                        TextColor = (Color)palette["Ink"]
                    },
                    new Label
                    {
                        Text = string.IsNullOrWhiteSpace(code) ? "" : $"{codeLabel}: {code}",
                        FontSize = 12,
                        TextColor = (Color)palette["InkMuted"],
                        IsVisible = !string.IsNullOrWhiteSpace(code)
                    }
                }
            }
        };
    }

    private async void OnEditSelfClicked(object sender, EventArgs e)
    {
        // The mode query tells MemberEditPage to edit the user's own profile rather than a member.
        await Shell.Current.GoToAsync(nameof(MemberEditPage) + "?mode=self");
    }

    private async void OnAddMemberClicked(object sender, EventArgs e)
    {
        // Signed-out users are sent to login instead of the member editor.
        if (!_session.IsSignedIn)
        {
            await Shell.Current.GoToAsync(nameof(LoginPage));
            return;
        }
        await Shell.Current.GoToAsync(nameof(MemberEditPage) + "?mode=member");
    }

    private async void OnSignOutClicked(object sender, EventArgs e)
    {
        bool confirmed = await DisplayAlert("خروج از حساب",
            "برای ورود دوباره، کد تایید پیامک می‌شود. ادامه می‌دهید؟", "خروج", "انصراف");
        if (!confirmed) return;

        // The session is cleared first. Returning to login happens only when Application.Current
        // is the App type.
        _session.SignOut();
        if (Application.Current is App app)
            app.ReturnToLogin();
    }

    private void SetBusy(bool busy)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
    }

    private void ShowMessage(string message)
    {
        MessageLabel.Text = message;
        // A blank or whitespace message leaves the label hidden even though its text is set.
        MessageLabel.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private void HideMessage() => MessageLabel.IsVisible = false;
}
