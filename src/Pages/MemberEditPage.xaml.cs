/*
 * Collects a person's name, national or foreign identity code, optional birth date and gender, and
 * submits them through AddMemberAsync. The mode query value chooses between adding a member and
 * saving the user's own details. Self mode relabels the page, prefills the name from the session
 * and, after a successful save, writes the new name back to the session. The nationality and
 * gender toggles keep their choice in fields and restyle their buttons through ApplyNationality
 * and ApplyGender.
 */
using PrineVex.Models;
using PrineVex.Services;

namespace PrineVex.Pages
{
    /// <summary>
    /// افزودن عضو یا ثبت مشخصات خود کاربر.
    /// در حالت self نام، کد ملی و جنسیت خودِ کاربر ثبت می‌شود.
    /// </summary>
    [QueryProperty(nameof(Mode), "mode")]
    public partial class MemberEditPage : ContentPage
    {
        private readonly QuarezaApiClient _api;
        private readonly SessionService _session;

        /// <summary>
        /// Set from the mode navigation query parameter. Any value other than self, compared
        /// without regard to case, behaves as member.
        /// </summary>
        public string Mode { get; set; } = "member";

        private bool IsSelf => string.Equals(Mode, "self", StringComparison.OrdinalIgnoreCase);

        private bool _iranian = true;
        /// <summary>
        /// 1 for male and 0 for female, matching the buttons that set it; it is sent as Gender
        /// unchanged.
        /// </summary>
        private byte _gender = 1;

        public MemberEditPage(QuarezaApiClient api, SessionService session)
        {
            InitializeComponent();
            _api = api;
            _session = session;
        }

        protected override void OnAppearing()
        {
            // Runs on every appearance, so returning to the page reapplies the labels and, in self
            // mode, resets the name fields to the session's values.
            base.OnAppearing();

            Title = IsSelf ? "مشخصات من" : "افزودن عضو";
            SaveButton.Text = IsSelf ? "ذخیره مشخصات" : "افزودن عضو";
            IntroLabel.Text = IsSelf
                ? "این مشخصات روی نوبت‌هایی که برای خودتان می‌گیرید ثبت می‌شود."
                : "افرادی که اینجا اضافه می‌کنید، هنگام رزرو قابل انتخاب خواهند بود.";

            if (IsSelf)
            {
                FirstNameEntry.Text = _session.FirstName;
                LastNameEntry.Text = _session.LastName;
            }

            ApplyNationality();
            ApplyGender();
        }

        private void OnIranianClicked(object sender, EventArgs e)
        {
            _iranian = true;
            ApplyNationality();
        }

        private void OnForeignClicked(object sender, EventArgs e)
        {
            _iranian = false;
            ApplyNationality();
        }

        private void ApplyNationality()
        {
            Style(IranianButton, _iranian);
            Style(ForeignButton, !_iranian);
            CodeLabel.Text = _iranian ? "کد ملی" : "کد اتباع";
            // Caps the entry at 10 characters for a national code and 12 for a foreign code.
            CodeEntry.MaxLength = _iranian ? 10 : 12;
        }

        private void OnMaleClicked(object sender, EventArgs e)
        {
            _gender = 1;
            ApplyGender();
        }

        private void OnFemaleClicked(object sender, EventArgs e)
        {
            _gender = 0;
            ApplyGender();
        }

        private void ApplyGender()
        {
            Style(MaleButton, _gender == 1);
            Style(FemaleButton, _gender == 0);
        }

        /// <summary>
        /// Selected buttons get the primary fill, white text and no border; unselected ones get the
        /// surface fill, muted text and a one-unit line border.
        /// </summary>
        private static void Style(Button button, bool isSelected)
        {
            var resources = Application.Current!.Resources;
            button.BackgroundColor = isSelected ? (Color)resources["Primary"] : (Color)resources["Surface"];
            button.TextColor = isSelected ? Colors.White : (Color)resources["InkMuted"];
            button.BorderColor = (Color)resources["Line"];
            button.BorderWidth = isSelected ? 0 : 1;
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            var first = (FirstNameEntry.Text ?? "").Trim();
            var last = (LastNameEntry.Text ?? "").Trim();
            var code = (CodeEntry.Text ?? "").Trim();

            // Checks run in order and stop at the first failure. Only the Iranian code must be
            // exactly 10 characters; a foreign code only has to be non-empty, within the entry's
            // 12-character cap.
            if (first.Length == 0 || last.Length == 0)
            {
                ShowMessage("نام و نام خانوادگی الزامی است.");
                return;
            }
            if (code.Length == 0)
            {
                ShowMessage(_iranian ? "کد ملی الزامی است." : "کد اتباع الزامی است.");
                return;
            }
            if (_iranian && code.Length != 10)
            {
                ShowMessage("کد ملی باید ۱۰ رقم باشد.");
                return;
            }

            HideMessage();
            SetBusy(true);

            // Exactly one of NationalCode and HabitatCode is filled, depending on nationality. A
            // blank birth date is sent as null rather than as an empty string.
            var input = new AddMemberInput
            {
                FirstName = first,
                LastName = last,
                Iranian = _iranian,
                NationalCode = _iranian ? code : null,
                HabitatCode = _iranian ? null : code,
                BirthDate = string.IsNullOrWhiteSpace(BirthDateEntry.Text) ? null : BirthDateEntry.Text!.Trim(),
                Gender = _gender
            };

            var result = await _api.AddMemberAsync(input);
            SetBusy(false);

            if (!result.Result)
            {
                ShowMessage(result.Message);
                return;
            }

            // The session name is updated only in self mode and only after the server accepts the
            // save.
            if (IsSelf)
                _session.UpdateName(first, last);

            await DisplayAlert("انجام شد", IsSelf ? "مشخصات شما ثبت شد." : "عضو جدید اضافه شد.", "باشه");
            // Returns to the previous page after the alert is dismissed.
            await Shell.Current.GoToAsync("..");
        }

        private void SetBusy(bool busy)
        {
            Busy.IsRunning = busy;
            Busy.IsVisible = busy;
            SaveButton.IsEnabled = !busy;
        }

        private void ShowMessage(string message)
        {
            MessageLabel.Text = message;
            MessageLabel.IsVisible = !string.IsNullOrWhiteSpace(message);
        }

        private void HideMessage()
        {
            MessageLabel.IsVisible = false;
        }
    }
}
