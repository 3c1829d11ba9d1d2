/*
 * Signs a user in with a two-step flow: a mobile number, then a one-time code. The number step
 * normalizes the typed number into _mobile. SendCodeAsync then asks the API for a code, switches
 * to the code step, rebuilds the digit boxes, and starts SMS auto-fill and a resend countdown.
 * Typed, pasted or auto-filled digits all pass through CodeEntry, whose change handler mirrors
 * them into the boxes and calls VerifyAsync once four digits are present. A successful verify
 * hands the result to the session service, stops the countdown and leaves the page.
 */
using System.Collections.Generic;
using System.Linq;
using PrineVex.Models;
using PrineVex.Services;

namespace PrineVex.Pages
{
    public partial class LoginPage : ContentPage
    {
        private readonly QuarezaApiClient _api;
        private readonly SessionService _session;
        private readonly IOtpAutoFill _otpAutoFill;

        /// <summary>
        /// Dispatcher timer that drives the resend countdown. It is null whenever no countdown
        /// runs, so StopResendCountdown can be called at any time.
        /// </summary>
        private IDispatcherTimer? _resendTimer;
        private int _resendRemaining;
        /// <summary>
        /// Normalized number from the mobile step, reused by both resend and verify; the code step
        /// never reads MobileEntry again.
        /// </summary>
        private string _mobile = "";

        private const int CodeLength = 4;
        /// <summary>
        /// One label per code box, rebuilt by BuildCodeBoxes and indexed by digit position in
        /// OnCodeChanged.
        /// </summary>
        private readonly List<Label> _codeLabels = new();
        /// <summary>
        /// Stops the same complete code from being submitted twice while a verify is running; it is
        /// reset by BuildCodeBoxes and after a failed verify.
        /// </summary>
        private bool _autoSubmitted;

        public LoginPage(QuarezaApiClient api, SessionService session, IOtpAutoFill otpAutoFill)
        {
            InitializeComponent();
            _api = api;
            _session = session;
            _otpAutoFill = otpAutoFill;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stops the SMS listener started in SendCodeAsync once the page is no longer shown.
            _otpAutoFill.Stop();
        }

        /// <summary>پیامک دریافتی — کد بدون پرسش خودکار وارد می‌شود.</summary>
        private void OnCodeAutoFilled(string code)
        {
            // Codes that arrive while the number step is showing are ignored. Writing
            // CodeEntry.Text raises OnCodeChanged, which fills the boxes and auto-submits; a
            // longer code is cut to its first four characters, e.g. 123456 becomes 1234.
            if (!CodeStep.IsVisible) return;
            CodeEntry.Text = code.Length > CodeLength ? code[..CodeLength] : code;
        }

        // ----------------------------------------------------------- تلفن

        private async void OnRequestOtpClicked(object sender, EventArgs e)
        {
            // NormalizeMobile returns null for anything that cannot become an 11-digit number
            // starting with 09, so _mobile is only set after the number passes.
            var mobile = NormalizeMobile(MobileEntry.Text);
            if (mobile == null)
            {
                ShowMessage("شماره موبایل باید ۱۱ رقم و با ۰۹ شروع شود.");
                return;
            }

            _mobile = mobile;
            await SendCodeAsync(firstAttempt: true);
        }

        private async void OnResendClicked(object sender, EventArgs e)
        {
            await SendCodeAsync(firstAttempt: false);
        }

        /// <summary>
        /// Shared by the first request and by resend. Only the first attempt switches steps; both
        /// rebuild the boxes, clear the code and restart auto-fill and the countdown.
        /// </summary>
        private async Task SendCodeAsync(bool firstAttempt)
        {
            SetBusy(true);
            var request = await _api.RequestOtpAsync(_mobile);
            SetBusy(false);

            // On failure the current step stays visible and the server's message is shown.
            if (!request.Result)
            {
                ShowMessage(request.Message);
                return;
            }

            HideMessage();
            if (firstAttempt)
            {
                MobileStep.IsVisible = false;
                CodeStep.IsVisible = true;
            }
            CodeHintLabel.Text = $"کد چهاررقمی به شماره {_mobile} پیامک شد";

            // The boxes are rebuilt before the text is cleared, so the clearing change event
            // paints empty labels. BuildCodeBoxes also resets _autoSubmitted, so a resent code can
            // submit again.
            BuildCodeBoxes();
            CodeEntry.Text = "";
            CodeEntry.Focus();

            // گوشی را به پیامک می‌سپاریم تا کد بدون پرسش خودکار وارد شود.
            _otpAutoFill.Start(OnCodeAutoFilled);
            AutoFillHintLabel.IsVisible = _otpAutoFill.IsSupported;

            // The countdown length comes from the server; 60 seconds is used when the response
            // carries no data.
            StartResendCountdown(request.Data?.ResendAfterSeconds ?? 60);
        }

        // ----------------------------------------------------------- کد

        /// <summary>
        /// خانه‌های نمایش کد که بر اساس همان ورودی متنی پر می‌شوند.
        /// کد پیامک دریافتی یا متن پیست‌شده مستقیم در همان ورودی متنی وارد می‌شود.
        /// </summary>
        private void BuildCodeBoxes()
        {
            // Clearing both the visual children and _codeLabels keeps their indexes aligned when
            // the boxes are rebuilt on resend.
            CodeBoxes.Children.Clear();
            _codeLabels.Clear();
            _autoSubmitted = false;

            for (var i = 0; i < CodeLength; i++)
            {
                var label = new Label
                {
                    FontSize = 22,
                    FontFamily = "YekanBold",
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = (Color)Application.Current!.Resources["Ink"]
                };
                _codeLabels.Add(label);

                CodeBoxes.Children.Add(new Border
                {
                    WidthRequest = 54,
                    HeightRequest = 56,
                    BackgroundColor = (Color)Application.Current!.Resources["Surface"],
                    Stroke = (Color)Application.Current!.Resources["Line"],
                    StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                    Content = label
                });
            }
        }

        private async void OnCodeChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps only digits and caps them at four, e.g. a pasted 12a345 becomes 1234.
            var digits = new string((e.NewTextValue ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length > CodeLength)
                digits = digits[..CodeLength];

            // Compares against the raw text, so the write-back below only happens when filtering
            // or capping actually changed something; the second run then finds no difference and
            // falls through to paint the boxes.
            if (digits != (e.NewTextValue ?? ""))
            {
                // حروف غیرعددی (شاید پیست شده) حذف می‌شوند و متن تمیز
                // دوباره همین رویداد را صدا می‌زند.
                CodeEntry.Text = digits;
                return;
            }

            for (var i = 0; i < _codeLabels.Count; i++)
            {
                var filled = i < digits.Length;
                _codeLabels[i].Text = filled ? digits[i].ToString() : "";

                // Each label sits inside the Border created in BuildCodeBoxes, so the parent is
                // restyled: filled positions take the primary colours, empty ones the surface
                // colours.
                if (_codeLabels[i].Parent is Border border)
                {
                    border.Stroke = filled
                        ? (Color)Application.Current!.Resources["Primary"]
                        : (Color)Application.Current!.Resources["Line"];
                    border.BackgroundColor = filled
                        ? (Color)Application.Current!.Resources["PrimarySoft"]
                        : (Color)Application.Current!.Resources["Surface"];
                }
            }

            // تکمیل دستی رقم آخر هم، درست مثل پیامک دریافتی، به تایید
            // خودکار می‌انجامد؛ کاربر به کلید تایید هم نیاز ندارد.
            if (digits.Length == CodeLength && !_autoSubmitted)
            {
                // The flag is set before the 200 ms delay, so further change events for the same
                // complete code do not start a second verify.
                _autoSubmitted = true;
                CodeEntry.Unfocus();
                await Task.Delay(200);
                await VerifyAsync();
            }
        }

        private async void OnVerifyClicked(object sender, EventArgs e)
        {
            await VerifyAsync();
        }

        private async Task VerifyAsync()
        {
            // Re-reads and filters the entry rather than relying on the caller, because the verify
            // button can be pressed with fewer than four digits.
            var code = new string((CodeEntry.Text ?? "").Where(char.IsDigit).ToArray());
            if (code.Length != CodeLength)
            {
                ShowMessage($"کد تایید {CodeLength} رقم است.");
                return;
            }

            SetBusy(true);
            var result = await _api.VerifyOtpAsync(_mobile, code);
            SetBusy(false);

            // A success flag with no data is also treated as a failure.
            if (!result.Result || result.Data == null)
            {
                ShowMessage(result.Message);
                // بعد از اشتباه، اجازه می‌دهیم که دوباره تلاش کند
                _autoSubmitted = false;
                // Clearing the text after resetting the flag empties the boxes through
                // OnCodeChanged and lets the next full code submit again.
                CodeEntry.Text = "";
                CodeEntry.Focus();
                return;
            }

            // Navigation happens only after SignInAsync has completed and the countdown has
            // stopped.
            await _session.SignInAsync(result.Data);
            StopResendCountdown();

            // اگر Shell هنوز ساخته نشده باشد، ورود به برنامه را App انجام می‌دهد.
            if (Shell.Current == null)
            {
                if (Application.Current is App app)
                    app.EnterApp();
                return;
            }

            // Otherwise the page pops back to the route it was pushed from.
            await Shell.Current.GoToAsync("..");
        }

        private void OnChangeMobileClicked(object sender, EventArgs e)
        {
            // Only the countdown is stopped here. Any code the SMS listener still delivers is
            // ignored by OnCodeAutoFilled because the code step is hidden, and the next request
            // rebuilds the boxes and restarts the listener.
            StopResendCountdown();
            CodeStep.IsVisible = false;
            MobileStep.IsVisible = true;
            HideMessage();
            MobileEntry.Focus();
        }

        // ----------------------------------------------------------- کمک

        /// <summary>شماره‌ای به شکل ۰۹xxxxxxxxx یا null اگر نامعتبر باشد.</summary>
        private static string? NormalizeMobile(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // صفحه‌کلیدهای ایرانی ممکن است ۰۹... را با ارقام فارسی بفرستند
            var digits = new string((raw ?? "").Select(ToLatinDigit).Where(char.IsDigit).ToArray());

            // Country-code forms are folded into the local 0 prefix. 00989123456789 and +98 912
            // 345 6789 (digits 989123456789) both become 09123456789, and a bare 9123456789 gains
            // the leading 0. The final check rejects anything that is not 11 digits starting with
            // 09.
            if (digits.StartsWith("0098")) digits = "0" + digits[4..];
            else if (digits.StartsWith("98") && digits.Length == 12) digits = "0" + digits[2..];
            else if (digits.StartsWith("9") && digits.Length == 10) digits = "0" + digits;

            return digits.Length == 11 && digits.StartsWith("09") ? digits : null;
        }

        private static char ToLatinDigit(char c)
        {
            // Maps both the Persian and the Arabic-Indic digit ranges to ASCII by offset from each
            // range's zero, e.g. '۷' becomes '7'. char.IsDigit alone accepts these characters
            // without converting them, so the later prefix checks would not match.
            return c switch
            {
                >= '۰' and <= '۹' => (char)(c - '۰' + '0'),
                >= '٠' and <= '٩' => (char)(c - '٠' + '0'),
                _ => c
            };
        }

        private void StartResendCountdown(int seconds)
        {
            // Stopping first discards a timer left from an earlier send, so two timers never
            // decrement the same counter.
            StopResendCountdown();
            _resendRemaining = seconds;
            ResendButton.IsEnabled = false;
            UpdateResendLabel();

            _resendTimer = Dispatcher.CreateTimer();
            _resendTimer.Interval = TimeSpan.FromSeconds(1);
            // Ticks run on the page's dispatcher, so the button can be updated directly. With 60
            // seconds, the label counts from 60 down to 1, and the sixtieth tick reaches 0, stops
            // the timer and re-enables the button.
            _resendTimer.Tick += (_, _) =>
            {
                _resendRemaining--;
                if (_resendRemaining <= 0)
                {
                    StopResendCountdown();
                    ResendButton.IsEnabled = true;
                    ResendButton.Text = "ارسال مجدد کد";
                }
                else
                {
                    UpdateResendLabel();
                }
            };
            _resendTimer.Start();
        }

        private void UpdateResendLabel()
        {
            ResendButton.Text = $"ارسال مجدد تا {_resendRemaining} ثانیه دیگر";
        }

        private void StopResendCountdown()
        {
            _resendTimer?.Stop();
            _resendTimer = null;
        }

        /// <summary>
        /// Disables the request and verify buttons while an API call is running.
        /// </summary>
        private void SetBusy(bool busy)
        {
            Busy.IsRunning = busy;
            Busy.IsVisible = busy;
            RequestOtpButton.IsEnabled = !busy;
            VerifyButton.IsEnabled = !busy;
        }

        /// <summary>
        /// A blank message hides the label rather than showing an empty one.
        /// </summary>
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
