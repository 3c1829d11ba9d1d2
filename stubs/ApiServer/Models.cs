// Stands in for the app's HTTP API server: the shapes of seed.json, requests and replies.
namespace ApiServer;

/// <summary>The envelope of every JSON reply; a refusal is still HTTP 200, with Result false.</summary>
public sealed record Reply(bool Result, string Message, object? Data)
{
    public static Reply Ok(object? data, string message = "") => new(true, message, data);
    public static Reply No(string message) => new(false, message, null);
}

public sealed record Seed(Settings Settings, AppConfig AppConfig, List<City> Cities, List<Lookup> Specialties,
    List<Lookup> Departments, List<Center> Centers, List<Doctor> Doctors, List<Account> Accounts);

public sealed record Settings(int ResendAfterSeconds = 60, int CancelDeadlineDays = 1);

/// <summary>A class with setters so a test can flip a flag on the running server.</summary>
public sealed class AppConfig
{
    public string AppTitle { get; set; } = "";
    public string MinVersion { get; set; } = "";
    public string SupportPhone { get; set; } = "";
    public string GuideUrl { get; set; } = "";
    public bool ShowWalletTab { get; set; }
    public bool ShowScore { get; set; }
}

public sealed record City(string Code, string Title, string Province, bool Disabled);

public sealed record Lookup(string Code, string Title, bool Disabled);

public sealed record Center(int ChartId, string ChartGuid, string Title, string City, bool Disabled);

public sealed record Doctor(int PersonId, int ChartId, string FullName, string Specialty, string Department,
    string MedicalSystem, List<Block> Week, string Score = "", int ScoreCount = 0, string Description = "");

/// <summary>A weekly block of visits from hour From to hour To; its slots share its fee and extras.</summary>
public sealed record Block(List<DayOfWeek> Days, int From, int To, int Minutes, long Fee, string Label = "",
    string Description = "", string TargetGroup = "", string Color = "primary")
{
    // The app's own rule: only an empty or primary colour can be picked.
    public bool Selectable => Color.Length == 0 || Color.Equals("primary", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Appointments is read from the seed only; later bookings live in the store.</summary>
public sealed record Account(int Id, string Mobile, List<Member> Members, List<SeedAppointment>? Appointments = null);

/// <summary>
/// Names a day relative to start-up, so the appointment always takes a slot the schedule really
/// makes: the doctor's first working day from DaysAhead on (backwards when negative).
/// </summary>
public sealed record SeedAppointment(int PersonId, int DaysAhead, int Turn, int MemberId, string PaymentReference = "",
    string ReceptionId = "", bool Cancelled = false, int CancelledDaysAgo = 0, bool RefundToWallet = false);

public sealed class Member
{
    public int MemberId { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string NationalCode { get; set; } = "";
    public string HabitatCode { get; set; } = "";
    public string Mobile { get; set; } = "";
    public bool Iranian { get; set; } = true;
    public byte Gender { get; set; } = 1;
    public string BirthDate { get; set; } = "";
}

public sealed record Appointment(long Id, int AccountId, int MemberId, Slot Slot, string PaymentReference = "",
    string ReceptionId = "")
{
    public DateTime? CancelledAt { get; set; }
    public bool RefundToWallet { get; set; }
    public string Score { get; set; } = "";

    public long Amount => Slot.Block.Fee;
    public bool Cancelled => CancelledAt.HasValue;
    // Only a paid appointment (one with a payment reference) has money to give back on cancelling.
    public long Refund => PaymentReference.Length > 0 ? Amount : 0;
}

public sealed record OtpInput(string? Mobile, string? Code);

public sealed record BookInput(long WorkScheduleId, int MemberId);

public sealed record CancelInput(bool RefundToWallet = true);

public sealed record ScoreInput(string? Score);

public sealed record MemberInput(string? FirstName = null, string? LastName = null, byte Gender = 1, bool Iranian = true,
    string? NationalCode = null, string? HabitatCode = null, string? BirthDate = null, string? Mobile = null);
