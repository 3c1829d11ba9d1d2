// Stands in for the app's HTTP API server: cuts the doctors' weekly timetables into slots.
using System.Globalization;

namespace ApiServer;

public sealed record Slot(long Id, Doctor Doctor, Block Block, DateTime Start, int Turn)
{
    public DateOnly Date => DateOnly.FromDateTime(Start);
    public string PersianDate => Schedule.PersianDate(Date);
    public string DayTitle => Schedule.DayTitle(Date);
    public string HourStart => Start.ToString("HH:mm", CultureInfo.InvariantCulture);
    public string HourEnd => Start.AddMinutes(Block.Minutes).ToString("HH:mm", CultureInfo.InvariantCulture);
}

public static class Schedule
{
    public const int WindowDays = 14;

    private static readonly PersianCalendar Persian = new();

    private static readonly string[] DayTitles =
        ["یکشنبه", "دوشنبه", "سه‌شنبه", "چهارشنبه", "پنج‌شنبه", "جمعه", "شنبه"];

    /// <summary>
    /// One doctor's slots on one date. Turns count from 1 over the whole day, past slots included,
    /// so a slot keeps its turn and id as the day goes by. Starts are local times of Kind
    /// Unspecified, which serialize without an offset.
    /// </summary>
    public static List<Slot> Day(Doctor doctor, DateOnly date)
    {
        var slots = new List<Slot>();
        foreach (var block in doctor.Week.Where(b => b.Days.Contains(date.DayOfWeek) && b.Minutes > 0).OrderBy(b => b.From))
            for (int minute = block.From * 60; minute + block.Minutes <= block.To * 60; minute += block.Minutes)
                slots.Add(new Slot(Id(doctor.PersonId, date, slots.Count + 1), doctor, block,
                    date.ToDateTime(TimeOnly.MinValue).AddMinutes(minute), slots.Count + 1));
        return slots;
    }

    /// <summary>The slots open to booking: from now on, within the next WindowDays days.</summary>
    public static IEnumerable<Slot> Ahead(Doctor doctor, DateTime now) => Enumerable.Range(0, WindowDays)
        .SelectMany(i => Day(doctor, DateOnly.FromDateTime(now).AddDays(i))).Where(s => s.Start > now);

    /// <summary>
    /// The id spells doctor, Persian date and turn (101 14040925 003), so it survives restarts and
    /// decodes back into its slot without a table.
    /// </summary>
    public static long Id(int personId, DateOnly date, int turn) =>
        personId * 100_000_000_000L + long.Parse(PersianDate(date).Replace("/", "")) * 1000 + turn;

    public static (int PersonId, DateOnly Date)? Decode(long id)
    {
        long ymd = id / 1000 % 100_000_000;
        return id > 0 && ParsePersian($"{ymd / 10000}/{ymd / 100 % 100}/{ymd % 100}") is { } date
            ? ((int)(id / 100_000_000_000L), date) : null;
    }

    public static string PersianDate(DateOnly date)
    {
        var day = date.ToDateTime(TimeOnly.MinValue);
        return $"{Persian.GetYear(day):D4}/{Persian.GetMonth(day):D2}/{Persian.GetDayOfMonth(day):D2}";
    }

    public static string DayTitle(DateOnly date) => DayTitles[(int)date.DayOfWeek];

    public static DateOnly? ParsePersian(string? text)
    {
        int[] ymd = (text ?? "").Split('/').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        // PersianCalendar has no TryToDateTime; it throws on a day or month out of range.
        try
        {
            return ymd.Length == 3 ? DateOnly.FromDateTime(Persian.ToDateTime(ymd[0], ymd[1], ymd[2], 0, 0, 0, 0)) : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
