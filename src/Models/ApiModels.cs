/*
 * Defines the request and response shapes a mobile client exchanges with its API: one-time-code
 * login, app settings, city and filter lookups, paged doctor lists, visit days and slots, family
 * members, booking, and appointment history with cancel and score actions. Many classes add
 * read-only computed properties that turn raw fields into display text, flags or colors. Colors
 * come from the running application's resource dictionary and fall back to gray when a key is
 * missing. DoctorOutput builds photo links from one static root that must be set before its items
 * are shown. DayItem is the only type that raises change notifications.
 */
namespace PrineVex.Models;

/// <summary>
/// Generic response envelope: Result carries the success flag, Message the server text, and Data
/// the payload, which is nullable and stays default when the body has none.
/// </summary>
public class ApiResult<T>
{
    public bool Result { get; set; }
    public string Message { get; set; } = "";
    public T? Data { get; set; }
}

public class RequestOtpInput
{
    public string Mobile { get; set; } = "";
}

public class RequestOtpOutput
{
    public int ResendAfterSeconds { get; set; }
}

public class VerifyOtpInput
{
    public string Mobile { get; set; } = "";
    public string Code { get; set; } = "";
}

public class VerifyOtpOutput
{
    public string AccessToken { get; set; } = "";
    public int ExpiresInSeconds { get; set; }
    public string Mobile { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public int QueueMemberId { get; set; }
    public bool ProfileComplete { get; set; }
}

public class AppConfigOutput
{
    public string AppTitle { get; set; } = "";
    public string MinVersion { get; set; } = "";
    public string SupportPhone { get; set; } = "";
    public string GuideUrl { get; set; } = "";
    public bool ShowWalletTab { get; set; }
    public bool ShowScore { get; set; }
}

public class CityOutput
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string Province { get; set; } = "";
    public bool Disabled { get; set; }

    /// <summary>
    /// Prefixes the province only when it is non-blank, so Province "A" and Title "B" give "A — B",
    /// while a blank province gives just "B".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Province)
        ? Title
        : Province + " — " + Title;
}

public class LookupOutput
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Disabled { get; set; }
}

public class CenterOutput
{
    public int ChartId { get; set; }
    public string ChartGuid { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Disabled { get; set; }
}

public class FiltersOutput
{
    public List<LookupOutput> Specialties { get; set; } = [];
    public List<CenterOutput> Centers { get; set; } = [];
    public List<LookupOutput> Departments { get; set; } = [];
}

public class DoctorOutput
{
    public int PersonId { get; set; }
    public int ChartId { get; set; }
    public string FullName { get; set; } = "";
    public string Specialty { get; set; } = "";
    public string CenterTitle { get; set; } = "";

    /// <summary>
    /// Empty unless both the shared ApiRoot is set and PersonId is positive. ApiRoot is joined with
    /// no separator, so it must end with a slash: root "X/" and id 42 give
    /// "X/mobile-api/doctors/42/photo".
    /// </summary>
    public string PhotoUrl =>
        !string.IsNullOrEmpty(ApiRoot) && PersonId > 0
            ? $"{ApiRoot}mobile-api/doctors/{PersonId}/photo"
            : "";

    public string FirstFreeDisplay
    {
        get
        {
            // FirstFreeAppointment can hold several '*'-separated entries; only the first
            // non-blank one is shown, and a dash stands in when there is none.
            if (string.IsNullOrWhiteSpace(FirstFreeAppointment))
                return "—";
            // For " Sat 10:00 * Sun 11:00" the split gives " Sat 10:00 " and " Sun 11:00", and
            // trimming yields "Sat 10:00".
            string first = FirstFreeAppointment
                .Split('*', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .FirstOrDefault(p => p.Length > 0) ?? "";
            return string.IsNullOrWhiteSpace(first) ? "—" : first;
        }
    }

    public string Initials
    {
        get
        {
            // Builds up to two letters from the space-separated name; an empty name shows a
            // placeholder and a single word shows its first letter.
            string[] parts = FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "؟";
            if (parts.Length == 1)
                return parts[0][..1];
            // The leading title word is skipped only when at least two more words follow it, so a
            // title plus one name still uses the title's first letter.
            string[] given = parts[0] == "دکتر" && parts.Length > 2
                ? parts[1..]
                : parts;
            // First letter of the first and last kept words, joined by a zero-width joiner
            // character between them; "Ali Rezaei" gives "A", joiner, "R".
            return given[0][..1] + "\u200D" + given[^1][..1];
        }
    }

    public string Score { get; set; } = "";

    public string Description { get; set; } = "";
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    public int ScoreCount { get; set; }

    public string MedicalSystem { get; set; } = "";

    public string FirstFreeAppointment { get; set; } = "";

    /// <summary>
    /// Static, so one value serves every DoctorOutput instance; PhotoUrl reads it each time it is
    /// evaluated.
    /// </summary>
    public static string ApiRoot { get; set; } = "";
}

public class DoctorListOutput
{
    public List<DoctorOutput> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public class VisitDayOutput
{
    public string DayTitle { get; set; } = "";
    public string PersianDate { get; set; } = "";
}

public class SlotOutput
{
    public long WorkScheduleId { get; set; }
    public string HourStart { get; set; } = "";
    public string HourEnd { get; set; } = "";
    public string PersianDate { get; set; } = "";
    public string DayTitle { get; set; } = "";
    public string Turn { get; set; } = "";
    public string Type { get; set; } = "";
    public bool Reserved { get; set; }

    public string TargetGroupTitle { get; set; } = "";
    public string Description { get; set; } = "";

    public string Color { get; set; } = "";
    public string LabelValue { get; set; } = "";

    /// <summary>
    /// A slot can be picked only when it is not reserved and its Color is blank or "primary" in any
    /// letter case; any other color blocks selection.
    /// </summary>
    public bool IsSelectable => !Reserved
        && (string.IsNullOrWhiteSpace(Color) || string.Equals(Color, "primary", StringComparison.OrdinalIgnoreCase));

    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool HasTargetGroup => !string.IsNullOrWhiteSpace(TargetGroupTitle);
    public bool HasLabel => !string.IsNullOrWhiteSpace(LabelValue);

    public string DetailText
    {
        get
        {
            // Adds only the non-blank parts, joined by newlines, so the result is empty when
            // HasDetails is false.
            var parts = new List<string>();
            if (HasDescription)
                parts.Add("توضیحات: " + Description);
            if (HasTargetGroup)
                parts.Add("گروه هدف: " + TargetGroupTitle);
            return string.Join("\n", parts);
        }
    }

    public bool HasDetails => HasDescription || HasTargetGroup;
}

public class MemberOutput
{
    public int MemberId { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    /// <summary>
    /// Trimming keeps a missing first or last name from leaving a stray space.
    /// </summary>
    public string FullName => (FirstName + " " + LastName).Trim();
    public string NationalCode { get; set; } = "";
    public string HabitatCode { get; set; } = "";
    public string Mobile { get; set; } = "";
    public bool Iranian { get; set; } = true;
}

public class AddMemberInput
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    /// <summary>
    /// Gender starts at 1 and Iranian at true, so these are sent with those values unless the
    /// caller changes them.
    /// </summary>
    public byte Gender { get; set; } = 1;

    public bool Iranian { get; set; } = true;
    public string? NationalCode { get; set; }
    public string? HabitatCode { get; set; }
    public string? BirthDate { get; set; }
    public string? Mobile { get; set; }
}

public class BookAppointmentInput
{
    public long WorkScheduleId { get; set; }
    public int MemberId { get; set; }
}

public class BookAppointmentOutput
{
    public long AppointmentId { get; set; }
    public long Amount { get; set; }
    public bool RequiresPayment { get; set; }
}

public class AppointmentOutput
{
    public long WorkScheduleId { get; set; }
    public long AppointmentId { get; set; }
    public string PatientName { get; set; } = "";
    public string DoctorName { get; set; } = "";
    public string Specialty { get; set; } = "";
    public string CenterTitle { get; set; } = "";
    public string PersianDate { get; set; } = "";
    public string DayTitle { get; set; } = "";
    public string HourStart { get; set; } = "";
    public string Turn { get; set; } = "";
    public string Status { get; set; } = "";
    public long Amount { get; set; }
    public int ProviderPersonId { get; set; }
    public string ProviderMedicalNumber { get; set; } = "";
    public string TypeValue { get; set; } = "";
    public int QueueMemberId { get; set; }
    public DateTime? QueueDateTime { get; set; }

    public string CancelledAt { get; set; } = "";

    public string Score { get; set; } = "";
    public string PaymentReference { get; set; } = "";
    public string ReceptionId { get; set; } = "";
    public bool IsCancelled { get; set; }
    public long RefundAmount { get; set; }

    public int CancelDeadlineDays { get; set; }
    public bool CanCancel { get; set; }

    public bool CanScore { get; set; }

    /// <summary>
    /// Blank parts are dropped before joining, so a missing day title gives "date · hour" with no
    /// empty separator.
    /// </summary>
    public string WhenFull => string.Join(" · ", new[] { DayTitle, PersianDate, HourStart }
        .Where(p => !string.IsNullOrWhiteSpace(p)));

    public string SpecialtyAndCenter => string.Join(" · ", new[] { Specialty, CenterTitle }
        .Where(p => !string.IsNullOrWhiteSpace(p)));

    public string TurnDisplay => !string.IsNullOrWhiteSpace(Turn) ? "نوبت " + Turn : "";

    public bool HasPatient => !string.IsNullOrWhiteSpace(PatientName);
    public string PatientLine => "بیمار: " + PatientName;
    public bool HasType => !string.IsNullOrWhiteSpace(TypeValue);
    public string TypeLine => "نوع نوبت: " + TypeValue;
    public bool HasMedicalNumber => !string.IsNullOrWhiteSpace(ProviderMedicalNumber);
    public string MedicalNumberLine => "نظام پزشکی: " + ProviderMedicalNumber;
    public bool HasPayment => !string.IsNullOrWhiteSpace(PaymentReference);
    public string PaymentLine => "شماره پیگیری پرداخت: " + PaymentReference;
    public bool HasReception => !string.IsNullOrWhiteSpace(ReceptionId);
    public string ReceptionLine => "شماره پذیرش: " + ReceptionId;
    public string CancelledLine => !string.IsNullOrWhiteSpace(CancelledAt)
        ? "لغو شده در " + CancelledAt
        : "این نوبت لغو شده است";
    public bool HasRefund => RefundAmount > 0;
    /// <summary>
    /// N0 formats with the current culture's group separators and no decimals.
    /// </summary>
    public string RefundLine => $"مبلغ بازگشتی: {RefundAmount:N0} ریال";
    public bool HasScore => !string.IsNullOrWhiteSpace(Score);
    public string ScoreDisplay => "امتیاز شما: " + Score;

    /// <summary>
    /// IsUpcoming and IsPast are both false for cancelled items or items with no QueueDateTime;
    /// both compare against local DateTime.Now at read time and raise no change notice when the
    /// time passes.
    /// </summary>
    public bool IsUpcoming => !IsCancelled && QueueDateTime.HasValue
        && QueueDateTime.Value >= DateTime.Now;

    public bool IsPast => !IsCancelled && QueueDateTime.HasValue
        && QueueDateTime.Value < DateTime.Now;

    /// <summary>
    /// Matches two exact status strings; every other status, blank included, gets the success
    /// colors.
    /// </summary>
    public Color StatusBackground => Status switch
    {
        "لغوشده" => Resource("DangerSoft"),
        "انجام\u200Cشده" => Resource("Ground"),
        _ => Resource("OkSoft")
    };

    public Color StatusForeground => Status switch
    {
        "لغوشده" => Resource("Danger"),
        "انجام\u200Cشده" => Resource("InkMuted"),
        _ => Resource("Ok")
    };

    /// <summary>
    /// Gray is returned when there is no current Application, the key is missing, or its value is
    /// not a Color.
    /// </summary>
    private static Color Resource(string key) =>
        Application.Current?.Resources.TryGetValue(key, out object? value) == true && value is Color color
            ? color
            : Colors.Gray;
}

public class CancelEligibilityOutput
{
    public bool CanCancel { get; set; }
    public string Reason { get; set; } = "";
}

public class CancelAppointmentInput
{
    /// <summary>
    /// Defaults to true, so a refund goes to the wallet unless the caller clears it.
    /// </summary>
    public bool RefundToWallet { get; set; } = true;
}

public class SetScoreInput
{
    public string Score { get; set; } = "";
}

/// <summary>
/// یک خانه از نوار روزها. هر خانه تغییرهای خود را اعلام می‌کند و رنگ خود را دارد
/// تا انتخاب هر روز بدون فراخوانی مجدد سرور یا بازنویسی کل فهرست تغییر کند.
/// </summary>
public sealed class DayItem : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSelected;

    public string DayTitle { get; init; } = "";
    public string PersianDate { get; init; } = "";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning early on an unchanged value avoids raising five notifications for nothing.
            if (_isSelected == value)
                return;
            _isSelected = value;
            // The four color properties are computed from _isSelected, so each is raised by name
            // for bound views to re-read it.
            Raise();
            Raise(nameof(BackColor));
            Raise(nameof(TitleColor));
            Raise(nameof(DateColor));
            Raise(nameof(BorderColor));
        }
    }

    public Color BackColor => Res(_isSelected ? "Primary" : "Surface");
    public Color TitleColor => _isSelected ? Colors.White : Res("Ink");
    public Color DateColor => _isSelected ? Colors.White : Res("InkMuted");
    public Color BorderColor => Res(_isSelected ? "Primary" : "Line");

    /// <summary>
    /// Same lookup and gray fallback as AppointmentOutput.Resource.
    /// </summary>
    private static Color Res(string key) =>
        Application.Current?.Resources.TryGetValue(key, out object? v) == true && v is Color c
            ? c
            : Colors.Gray;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills the name, so the bare Raise() in the IsSelected setter reports
    /// "IsSelected".
    /// </summary>
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
