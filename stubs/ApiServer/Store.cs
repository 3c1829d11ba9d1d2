// Stands in for the app's HTTP API server: all its data, in memory, behind one lock.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ApiServer;

public sealed class Store
{
    private const int MaxMembers = 10;
    private static readonly TimeSpan OtpLifetime = TimeSpan.FromMinutes(2);

    private readonly object _gate = new();
    private readonly SmsOutbox _sms;
    private readonly int _tokenSeconds;
    private readonly Seed _seed;
    private readonly List<Account> _accounts;
    private readonly List<Appointment> _appointments = [];
    private readonly Dictionary<string, (string Code, DateTime Sent)> _otps = [];
    private readonly Dictionary<string, (int AccountId, DateTime Expires)> _tokens = [];
    private int _lastMemberId;

    public Store(string seedPath, int tokenSeconds, SmsOutbox sms)
    {
        _sms = sms;
        _tokenSeconds = tokenSeconds;
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        _seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), json)!;
        _accounts = [.. _seed.Accounts];
        _lastMemberId = _accounts.SelectMany(a => a.Members).Max(m => (int?)m.MemberId) ?? 0;
        foreach (var account in _accounts)
            foreach (var seeded in account.Appointments ?? [])
                AddSeeded(account.Id, seeded);
    }

    public AppConfig Config => _seed.AppConfig;

    public Reply RequestOtp(string? mobile)
    {
        if (mobile is not { Length: 11 } || !mobile.StartsWith("09") || !mobile.All(char.IsAsciiDigit))
            return Reply.No("شماره موبایل باید ۱۱ رقم و با ۰۹ شروع شود.");
        int wait = _seed.Settings.ResendAfterSeconds;
        string code = RandomNumberGenerator.GetInt32(10000).ToString("D4");
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            if (_otps.TryGetValue(mobile, out var last) && now < last.Sent.AddSeconds(wait))
                return Reply.No($"کد دوباره تا {(int)Math.Ceiling((last.Sent.AddSeconds(wait) - now).TotalSeconds)} ثانیه دیگر فرستاده نمی‌شود.");
            _otps[mobile] = (code, now);
        }
        _sms.Send(mobile, code);
        return Reply.Ok(new { ResendAfterSeconds = wait }, "کد تایید پیامک شد.");
    }

    public Reply VerifyOtp(string? mobile, string? code)
    {
        lock (_gate)
        {
            if (mobile is null || !_otps.TryGetValue(mobile, out var otp) || otp.Code.Length == 0 || otp.Code != code
                || DateTime.UtcNow > otp.Sent + OtpLifetime)
                return Reply.No("کد تایید نادرست یا منقضی شده است.");
            // Single use; the entry stays so the resend wait still holds.
            _otps[mobile] = ("", otp.Sent);
            var account = _accounts.FirstOrDefault(a => a.Mobile == mobile);
            if (account is null)
                _accounts.Add(account = new Account(_accounts.Max(a => (int?)a.Id) + 1 ?? 1, mobile, []));
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[token] = (account.Id, DateTime.UtcNow.AddSeconds(_tokenSeconds));
            var holder = account.Members.FirstOrDefault();
            return Reply.Ok(new
            {
                AccessToken = token, ExpiresInSeconds = _tokenSeconds, Mobile = mobile, FirstName = holder?.FirstName ?? "",
                LastName = holder?.LastName ?? "", QueueMemberId = account.Id, ProfileComplete = holder is not null,
            });
        }
    }

    public int? AccountOf(string token)
    {
        lock (_gate)
        {
            if (_tokens.TryGetValue(token, out var entry) && entry.Expires > DateTime.UtcNow)
                return entry.AccountId;
            _tokens.Remove(token);
            return null;
        }
    }

    public Reply Cities() => Reply.Ok(_seed.Cities);

    public Reply Filters(string? city)
    {
        var doctors = DoctorsIn(city).ToList();
        return Reply.Ok(new
        {
            Specialties = _seed.Specialties.Where(s => doctors.Any(d => d.Specialty == s.Code)),
            Centers = _seed.Centers.Where(c => doctors.Any(d => d.ChartId == c.ChartId))
                .Select(c => new { c.ChartId, c.ChartGuid, c.Title, c.Disabled }),
            Departments = _seed.Departments.Where(s => doctors.Any(d => d.Department == s.Code)),
        });
    }

    public Reply Doctors(string? city, string? center, string? department, string? specialty, int page, int pageSize)
    {
        (page, pageSize) = (Math.Max(page, 1), Math.Clamp(pageSize, 1, 100));
        var found = DoctorsIn(city)
            .Where(d => string.IsNullOrEmpty(center) || $"{d.ChartId}" == center)
            .Where(d => string.IsNullOrEmpty(department) || d.Department == department)
            .Where(d => string.IsNullOrEmpty(specialty) || d.Specialty == specialty).ToList();
        lock (_gate)
        {
            var now = DateTime.Now;
            var reserved = Reserved();
            var items = found.Skip((page - 1) * pageSize).Take(pageSize).Select(d => new
            {
                d.PersonId, d.ChartId, d.FullName, Specialty = SpecialtyOf(d), CenterTitle = CenterOf(d).Title, d.Score,
                d.Description, d.ScoreCount, d.MedicalSystem,
                FirstFreeAppointment = Schedule.Ahead(d, now).FirstOrDefault(s => s.Block.Selectable && !reserved.Contains(s.Id))
                    is { } s ? $"{s.DayTitle} {s.PersianDate} ساعت {s.HourStart} * نوبت {s.Turn}" : "",
            }).ToList();
            return Reply.Ok(new { Items = items, TotalCount = found.Count, Page = page, PageSize = pageSize });
        }
    }

    public bool HasDoctor(int personId) => _seed.Doctors.Any(d => d.PersonId == personId);

    /// <summary>Days from persianDate (or today) on that have at least one slot.</summary>
    public Reply Days(int? chartId, int? personId, string? persianDate)
    {
        if (FindDoctor(chartId, personId) is not { } doctor)
            return Reply.No("پزشک یافت نشد.");
        var from = Schedule.ParsePersian(persianDate) ?? DateOnly.MinValue;
        return Reply.Ok(Schedule.Ahead(doctor, DateTime.Now).Where(s => s.Date >= from).DistinctBy(s => s.Date)
            .Select(s => new { s.DayTitle, s.PersianDate }).ToList());
    }

    public Reply Slots(int? chartId, int? personId, string? persianDate)
    {
        if (FindDoctor(chartId, personId) is not { } doctor)
            return Reply.No("پزشک یافت نشد.");
        if (Schedule.ParsePersian(persianDate) is not { } date)
            return Reply.No("تاریخ نامعتبر است.");
        lock (_gate)
        {
            var reserved = Reserved();
            return Reply.Ok(Schedule.Ahead(doctor, DateTime.Now).Where(s => s.Date == date).Select(s => new
            {
                WorkScheduleId = s.Id, s.HourStart, s.HourEnd, s.PersianDate, s.DayTitle, Turn = $"{s.Turn}",
                Type = s.Block.Label, Reserved = reserved.Contains(s.Id), TargetGroupTitle = s.Block.TargetGroup,
                s.Block.Description, s.Block.Color, LabelValue = s.Block.Label,
            }).ToList());
        }
    }

    public Reply Members(int accountId)
    {
        lock (_gate)
            return Reply.Ok(Account(accountId).Members.ToList());
    }

    public Reply AddMember(int accountId, MemberInput input)
    {
        string first = input.FirstName?.Trim() ?? "", last = input.LastName?.Trim() ?? "";
        // Phone keyboards may type Persian digits; codes are kept in ASCII so they compare equal.
        string code = new(((input.Iranian ? input.NationalCode : input.HabitatCode) ?? "").Trim()
            .Select(c => char.IsDigit(c) ? (char)('0' + char.GetNumericValue(c)) : c).ToArray());
        if (first.Length == 0 || last.Length == 0)
            return Reply.No("نام و نام خانوادگی الزامی است.");
        if (input.Iranian && (code.Length != 10 || !code.All(char.IsAsciiDigit)))
            return Reply.No("کد ملی باید ۱۰ رقم باشد.");
        if (!input.Iranian && code.Length == 0)
            return Reply.No("کد اتباع الزامی است.");
        lock (_gate)
        {
            var account = Account(accountId);
            var member = account.Members.FirstOrDefault(m => m.Iranian == input.Iranian
                && (m.Iranian ? m.NationalCode : m.HabitatCode) == code);
            bool added = member is null;
            if (member is null)
            {
                if (account.Members.Count >= MaxMembers)
                    return Reply.No($"بیش از {MaxMembers} عضو نمی‌توانید ثبت کنید.");
                // The first member is the account holder, so it takes the account's number.
                member = new Member { MemberId = ++_lastMemberId, Iranian = input.Iranian,
                    NationalCode = input.Iranian ? code : "", HabitatCode = input.Iranian ? "" : code,
                    Mobile = account.Members.Count == 0 ? account.Mobile : "" };
                account.Members.Add(member);
            }
            (member.FirstName, member.LastName, member.Gender) = (first, last, input.Gender);
            member.BirthDate = input.BirthDate?.Trim() ?? member.BirthDate;
            member.Mobile = string.IsNullOrWhiteSpace(input.Mobile) ? member.Mobile : input.Mobile.Trim();
            return Reply.Ok(member.MemberId, added ? "عضو جدید ثبت شد." : "مشخصات عضو به‌روز شد.");
        }
    }

    public Reply Book(int accountId, long workScheduleId, int memberId)
    {
        lock (_gate)
        {
            var now = DateTime.Now;
            var slot = FindSlot(workScheduleId);
            if (slot is null || slot.Date >= DateOnly.FromDateTime(now).AddDays(Schedule.WindowDays))
                return Reply.No("این نوبت یافت نشد.");
            if (slot.Start <= now)
                return Reply.No("زمان این نوبت گذشته است.");
            if (!slot.Block.Selectable)
                return Reply.No("این نوبت اینترنتی رزرو نمی‌شود.");
            if (Reserved().Contains(slot.Id))
                return Reply.No("این نوبت پیش‌تر رزرو شده است.");
            if (Account(accountId).Members.All(m => m.MemberId != memberId))
                return Reply.No("بیمار انتخاب‌شده در حساب شما نیست.");
            var booked = new Appointment(_appointments.Count + 1, accountId, memberId, slot);
            _appointments.Add(booked);
            return Reply.Ok(new { AppointmentId = booked.Id, booked.Amount, RequiresPayment = booked.Amount > 0 }, "نوبت شما رزرو شد.");
        }
    }

    public Reply Appointments(int accountId)
    {
        lock (_gate)
        {
            var now = DateTime.Now;
            var members = Account(accountId).Members;
            return Reply.Ok(_appointments.Where(a => a.AccountId == accountId).Select(a => new
            {
                WorkScheduleId = a.Slot.Id, AppointmentId = a.Id,
                PatientName = members.Where(m => m.MemberId == a.MemberId).Select(m => $"{m.FirstName} {m.LastName}")
                    .FirstOrDefault() ?? "",
                DoctorName = a.Slot.Doctor.FullName, Specialty = SpecialtyOf(a.Slot.Doctor),
                CenterTitle = CenterOf(a.Slot.Doctor).Title,
                a.Slot.PersianDate, a.Slot.DayTitle, a.Slot.HourStart, Turn = $"{a.Slot.Turn}",
                Status = a.Cancelled ? "لغوشده" : a.Slot.Start <= now ? "انجام\u200Cشده" : "رزروشده",
                a.Amount, ProviderPersonId = a.Slot.Doctor.PersonId, ProviderMedicalNumber = a.Slot.Doctor.MedicalSystem,
                TypeValue = a.Slot.Block.Label, QueueMemberId = accountId, QueueDateTime = a.Slot.Start,
                CancelledAt = a.CancelledAt is { } at
                    ? Schedule.PersianDate(DateOnly.FromDateTime(at)) + at.ToString(" HH:mm", CultureInfo.InvariantCulture) : "",
                a.Score, a.PaymentReference, a.ReceptionId, IsCancelled = a.Cancelled,
                // A passed visit can no longer be cancelled, so it has nothing to give back.
                RefundAmount = a.Cancelled || a.Slot.Start > now ? a.Refund : 0,
                _seed.Settings.CancelDeadlineDays, CanCancel = CanCancel(a, now), CanScore = CanScore(a, now),
            }).ToList());
        }
    }

    public Reply Cancel(int accountId, long workScheduleId, bool refundToWallet)
    {
        lock (_gate)
        {
            var now = DateTime.Now;
            var mine = Mine(accountId, workScheduleId);
            if (mine.FirstOrDefault(a => !a.Cancelled) is not { } appointment)
                return Reply.No(mine.Count > 0 ? "این نوبت پیش‌تر لغو شده است." : "این نوبت یافت نشد.");
            if (appointment.Slot.Start <= now)
                return Reply.No("زمان این نوبت گذشته است.");
            if (!CanCancel(appointment, now))
                return Reply.No($"نوبت را تا {_seed.Settings.CancelDeadlineDays} روز پیش از زمانش می‌توان لغو کرد.");
            (appointment.CancelledAt, appointment.RefundToWallet) = (now, refundToWallet);
            string refund = appointment.Refund.ToString("N0", CultureInfo.InvariantCulture);
            return Reply.Ok(true, appointment.Refund == 0 ? "نوبت لغو شد."
                : refundToWallet ? $"نوبت لغو شد و {refund} ریال به کیف پول شما برگشت."
                : $"نوبت لغو شد و {refund} ریال تا ۷۲ ساعت کاری به حساب بانکی شما واریز می‌شود.");
        }
    }

    public Reply SetScore(int accountId, long workScheduleId, string? score)
    {
        if (score is not ("1" or "2" or "3" or "4" or "5"))
            return Reply.No("امتیاز باید از ۱ تا ۵ باشد.");
        lock (_gate)
        {
            var mine = Mine(accountId, workScheduleId);
            if (mine.FirstOrDefault(a => CanScore(a, DateTime.Now)) is not { } appointment)
                return Reply.No(mine.Count > 0 ? "امتیاز فقط یک بار و پس از انجام ویزیت ثبت می‌شود." : "این نوبت یافت نشد.");
            appointment.Score = score;
            return Reply.Ok(true, "امتیاز شما ثبت شد.");
        }
    }

    private bool CanCancel(Appointment a, DateTime now) =>
        !a.Cancelled && a.Slot.Start > now && a.Slot.Start >= now.AddDays(_seed.Settings.CancelDeadlineDays);

    private static bool CanScore(Appointment a, DateTime now) => !a.Cancelled && a.Slot.Start <= now && a.Score.Length == 0;

    private List<Appointment> Mine(int accountId, long workScheduleId) =>
        _appointments.Where(a => a.AccountId == accountId && a.Slot.Id == workScheduleId).ToList();

    private Account Account(int id) => _accounts.First(a => a.Id == id);

    private HashSet<long> Reserved() => _appointments.Where(a => !a.Cancelled).Select(a => a.Slot.Id).ToHashSet();

    private IEnumerable<Doctor> DoctorsIn(string? city) => _seed.Doctors.Where(d => CenterOf(d).City == city);

    private Center CenterOf(Doctor d) => _seed.Centers.First(c => c.ChartId == d.ChartId);

    private string SpecialtyOf(Doctor d) => _seed.Specialties.FirstOrDefault(s => s.Code == d.Specialty)?.Title ?? "";

    private Doctor? FindDoctor(int? chartId, int? personId) =>
        _seed.Doctors.FirstOrDefault(d => d.PersonId == personId && (chartId is null or 0 || chartId == d.ChartId));

    private Slot? FindSlot(long id) => Schedule.Decode(id) is { } key && FindDoctor(null, key.PersonId) is { } doctor
        ? Schedule.Day(doctor, key.Date).FirstOrDefault(s => s.Id == id) : null;

    private void AddSeeded(int accountId, SeedAppointment seed)
    {
        var now = DateTime.Now;
        var doctor = FindDoctor(null, seed.PersonId) ?? throw new InvalidDataException($"Seed: no doctor {seed.PersonId}.");
        int step = seed.DaysAhead < 0 ? -1 : 1;
        var slot = Enumerable.Range(0, 7).Select(k => Schedule.Day(doctor, DateOnly.FromDateTime(now).AddDays(seed.DaysAhead + k * step)))
            .Where(day => day.Count >= seed.Turn).Select(day => day[seed.Turn - 1])
            .FirstOrDefault(s => (s.Start > now) == (step > 0) && s.Date < DateOnly.FromDateTime(now).AddDays(Schedule.WindowDays))
            ?? throw new InvalidDataException($"Seed: doctor {seed.PersonId} has no turn {seed.Turn} near day {seed.DaysAhead}.");
        _appointments.Add(new Appointment(_appointments.Count + 1, accountId, seed.MemberId, slot, seed.PaymentReference,
            seed.ReceptionId) { RefundToWallet = seed.RefundToWallet, CancelledAt = seed.Cancelled ? now.AddDays(-seed.CancelledDaysAgo) : null });
    }
}
