/*
 * Drives the app end to end through the AppTest helpers. Each test starts the phone or signs in,
 * then sends text commands such as tap, type, answer, tab, more and back through Do. It then
 * checks the rendered Screen text, or reads a page's controls through OnPage. The base class's
 * Store, the stored session and the running server carry state from step to step, so each step
 * relies on the screen the one before it left. The private helpers at the end pull doctor lines,
 * status labels, day items and slot items from the current screen or page.
 */
using Phone;
using PrineVex.Models;
using PrineVex.Pages;
using PrineVex.Services;

namespace PrineVex.Tests;

/// <summary>One test a job, from the app's start, as a person at the phone would do it.</summary>
public class JobTests : AppTest
{
    [Fact]
    public void Start_OpensTheLoginGate_AndTheTabsWhileASessionIsStored()
    {
        // With no stored session the first start shows the login heading and no tab bar. After
        // SignIn, a second StartPhone goes straight to city choice with tabs, so the session
        // survives a restart.
        StartPhone();
        Assert.StartsWith("== ورود ==", Screen);
        Assert.DoesNotContain("tabs:", Screen);

        SignIn();
        StartPhone();
        Assert.StartsWith("== انتخاب شهر ==", Screen);
        Assert.Contains("tabs:", Screen);
    }

    [Fact]
    public void SignIn_TakesPersianDigits_ClearsAWrongCode_AndSignsInOnTheFourthDigit()
    {
        StartPhone();
        // The five Persian digits are too short, so the request is refused with the eleven-digit
        // message instead of sending a code.
        Do($"type {N("09xxxxxxxxx")} ۰۹۱۲۳");
        Do("tap دریافت کد تایید");
        Assert.Contains("شماره موبایل باید ۱۱ رقم و با ۰۹ شروع شود.", Screen);

        // Eleven Persian digits are accepted, and the sent-code message shows the number back in
        // Latin digits.
        Do("type 1 ۰۹۳۵۰۰۰۰۰۰۱");
        Do("tap دریافت کد تایید");
        Assert.Contains("کد چهاررقمی به شماره 09350000001 پیامک شد", Screen);

        string code = Code("09350000001");
        // Adding one modulo 10000 and padding to four digits always gives a different four-digit
        // code; 9999 becomes 0000, for example. After the wrong code, every code box label must be
        // empty again.
        Do($"type {N("کد تایید")} {(int.Parse(code) + 1) % 10000:D4}");
        Assert.Contains("کد تایید نادرست یا منقضی شده است.", Screen);
        Assert.True(OnPage(p => p.FindByName<HorizontalStackLayout>("CodeBoxes").Children
            .All(box => string.IsNullOrEmpty(((Label)((Border)box).Content!).Text))));

        // Three digits alone keep the login page. Typing the full code into the field that now
        // shows those three digits signs in.
        Do($"type {N("کد تایید")} {code[..3]}");
        Assert.StartsWith("== ورود ==", Screen);
        Do($"type {N(code[..3])} {code}");
        Assert.StartsWith("== انتخاب شهر ==", Screen);
    }

    [Fact]
    public async Task Search_HidesADisabledCity_NarrowsBySpecialty_AndLoadsTheNextPage()
    {
        SignIn();
        Assert.Contains("تهران", Screen);
        Assert.DoesNotContain("کاشان", Screen);

        // The first page holds 20 doctors and "more" loads the next one, so the seeded city has 21
        // in all.
        Do("tap تهران");
        Assert.StartsWith("== پزشکان تهران ==", Screen);
        Assert.Equal(20, Doctors().Count);
        Do("more");
        Assert.Equal(21, Doctors().Count);

        // Searching the specialty picker hides non-matching titles. Picking the cardiology title
        // leaves only doctor lines that mention it.
        Do($"tap {N("تخصص")}");
        Do($"type {N("جستجو")} قلب");
        Assert.DoesNotContain("کودکان", Screen);
        Do("tap قلب و عروق");
        Assert.NotEmpty(Doctors());
        Assert.All(Doctors(), line => Assert.Contains("قلب و عروق", line));

        // The navigation bar's back arrow pops the picker without the back button.
        var pick = UiThread.Instance.Invoke(() =>
            new PickerPage().PickAsync(Phone.TopPage!.Navigation, "انتخاب تخصص", "همه تخصص‌ها", []));
        // After the picker is pushed and the UI settles, popping it through navigation must finish
        // the pending task with null.
        Phone.WaitIdle();
        UiThread.Instance.Invoke(() => Phone.TopPage!.Navigation.PopAsync());
        Phone.WaitIdle();
        Assert.True(pick.IsCompleted);
        Assert.Null(await pick);
    }

    [Fact]
    public void DayAndTime_ShowsEachDaysSlots_AndOnlyAFreeSlotOpensBooking()
    {
        SignIn();
        Do("tap تهران");
        Do("tap دکتر حسین کریمی");
        // The first day starts selected, and every listed slot belongs to it.
        var days = Days();
        Assert.True(days[0].IsSelected);
        Assert.All(Slots(), slot => Assert.Equal(days[0].PersianDate, slot.PersianDate));

        Do($"tap {N(days[1].PersianDate)}");
        Assert.False(days[0].IsSelected);
        Assert.True(days[1].IsSelected);
        var slots = Slots();
        Assert.All(slots, slot => Assert.Equal(days[1].PersianDate, slot.PersianDate));

        // Someone else books the first free slot while the page is open.
        var taken = slots.First(s => s.IsSelectable);
        // The booking goes straight to the Store, not through the UI. The other day and back are
        // then tapped, after which the taken hour no longer opens booking and the doctor page
        // stays on screen.
        Assert.True(Store.Book(1, taken.WorkScheduleId, 2).Result);
        Do($"tap {N(days[0].PersianDate)}");
        Do($"tap {N(days[1].PersianDate)}");
        Do($"tap {N(taken.HourStart + " – ")}");
        Assert.StartsWith("== دکتر حسین کریمی ==", Screen);

        var free = Slots().First(s => s.IsSelectable);
        Do($"tap {N(free.HourStart + " – ")}");
        Assert.StartsWith("== تایید نوبت ==", Screen);
        // The confirmation shows day title, date and hour joined by middle dots.
        Assert.Contains($"{free.DayTitle} · {free.PersianDate} · {free.HourStart}", Screen);
    }

    [Fact]
    public void Book_ShowsTheCardWithTrackingAndPayment_AndRefusesTheSameSlotAgain()
    {
        SignIn();
        Do("tap تهران");
        Do("tap دکتر حسین کریمی");
        Do($"tap {N(Slots().First(s => s.IsSelectable).HourStart + " – ")}");
        Do("tap آرش محمدی");
        Do("tap ثبت نوبت");
        Assert.StartsWith("== کارت نوبت ==", Screen);
        // The card must carry a numeric tracking code and an amount in rial with digits and
        // commas.
        Assert.Matches(@"کد پیگیری \d+", Screen);
        Assert.Matches(@"مبلغ قابل پرداخت: [\d,]+ ریال", Screen);
        Assert.Contains("آرش محمدی", Screen);

        // Going back and booking the same slot again ends in an alert rather than a second card.
        Do("back");
        Do("tap ثبت نوبت");
        Assert.StartsWith("== alert: ثبت نوبت انجام نشد ==", Screen);
    }

    [Fact]
    public void Book_SendsAnAccountWithNoMemberToCompleteItsProfile()
    {
        // This seeded account has no member, so tapping a free hour asks for the profile first.
        SignIn("09350000002");
        Do("tap تهران");
        Do("tap دکتر حسین کریمی");
        Do($"tap {N(Slots().First(s => s.IsSelectable).HourStart + " – ")}");
        Assert.Contains("برای ثبت نوبت، ابتدا مشخصات خود را کامل کنید.", Screen);
        Do("tap تکمیل مشخصات");
        Assert.StartsWith("== مشخصات من ==", Screen);
    }

    [Fact]
    public void MyAppointments_FiltersByTab_CancelsAPaidOneToTheWallet_AndScoresAPastOne()
    {
        SignIn();
        Do("tab 2");
        // Each appointment tab shows one status only: upcoming shows reserved, past shows done,
        // and cancelled holds a single item here.
        Assert.Equal(["رزروشده"], Statuses().Distinct());
        Do("tap گذشته");
        Assert.Equal(["انجام\u200Cشده"], Statuses().Distinct());
        Do("tap لغوشده");
        Assert.Equal(["لغوشده"], Statuses());

        Do("tap پیش\u200Cرو");
        // The paid appointment is refunded to the wallet, so the cancelled tab grows from one item
        // to two and shows that doctor.
        Do("tap لغو نوبت");
        Do("answer کیف پول (آنی)");
        Assert.Contains("کیف پول", Screen);
        Do("answer باشه");
        Do("tap لغوشده");
        Assert.Equal(2, Statuses().Count);
        Assert.Contains("دکتر علی رضایی", Screen);

        Do("tap گذشته");
        // After a score of 4 the appointment shows it, and the score button is gone.
        Do("tap ثبت امتیاز");
        Do("answer ۴ - خوب");
        Do("answer باشه");
        Assert.Contains("امتیاز شما: 4", Screen);
        Assert.DoesNotContain("ثبت امتیاز", Screen);
    }

    [Fact]
    public void Profile_ListsAndAddsMembers_ChecksTheForm_EditsOwnName_AndSignsOut()
    {
        SignIn();
        Do("tab پروفایل");
        // The count reads 2 of 10 members before the add and 3 of 10 after.
        Assert.Contains("2 از ۱۰", Screen);
        Assert.Contains("آرش محمدی", Screen);

        Do("tap افزودن عضو جدید");
        // An empty form fails on the name, and a five-digit national code fails on length. Only
        // the ten-digit code gets through.
        Do("tap افزودن عضو");
        Assert.Contains("نام و نام خانوادگی الزامی است.", Screen);
        Do($"type {N("(نام)")} نیما");
        Do($"type {N("(نام خانوادگی)")} محمدی");
        Do($"type {N("entry: ()")} 12345");
        Do("tap افزودن عضو");
        Assert.Contains("کد ملی باید ۱۰ رقم باشد.", Screen);
        Do($"type {N("12345")} 0034567890");
        Do("tap افزودن عضو");
        Do("answer باشه");
        Assert.Contains("3 از ۱۰", Screen);
        Assert.Contains("نیما محمدی", Screen);

        Do("tap ویرایش مشخصات من");
        Do($"type {N("سارا")} سمانه");
        Do($"type {N("entry: ()")} 0012345678");
        Do("tap ذخیره مشخصات");
        Do("answer باشه");
        Assert.Contains("سمانه محمدی", Screen);

        Do("tap خروج از حساب");
        Do("answer خروج");
        Assert.StartsWith("== ورود ==", Screen);
        Assert.DoesNotContain("tabs:", Screen);
        // A fresh SessionService reads the stored state, so this proves sign-out cleared it.
        Assert.False(new SessionService().IsSignedIn);
    }

    [Fact]
    public void WalletTab_AppearsBeforeProfile_WhenTheConfigSaysSo()
    {
        // The flag is read at start, so the phone is restarted after it is set. The wallet then
        // takes tab 3 and profile moves to tab 4.
        Store.Config.ShowWalletTab = false;
        SignIn();
        Assert.DoesNotContain("کیف پول", Screen);

        Store.Config.ShowWalletTab = true;
        StartPhone();
        Assert.Contains("[3] کیف پول  [4] پروفایل", Screen);
    }

    [Fact]
    public async Task ExpiredSession_OpensLogin_AndSigningInReturnsWhereTheUserWas()
    {
        SignIn();
        // A new server knows no token, so the stored one is answered 401.
        await StopServerAsync();
        await StartServerAsync();
        // Opening the tab calls the server, which answers 401. The app shows login and clears the
        // session, and back cannot leave login for the tabs.
        Do("tab 2");
        Assert.StartsWith("== ورود ==", Screen);
        Assert.False(new SessionService().IsSignedIn);
        Do("back");
        Assert.Contains("== ورود ==", Screen);
        Assert.DoesNotContain("tabs:", Screen);

        // Signing in again returns to My appointments instead of city choice.
        Do($"type {N("09xxxxxxxxx")} {SeededMobile}");
        Do("tap دریافت کد تایید");
        Do($"type {N("کد تایید")} {Code(SeededMobile)}");
        Assert.StartsWith("== نوبت\u200Cهای من ==", Screen);
        Assert.Contains("رزروشده", Screen);
    }

    /// <summary>
    /// Each doctor row is the one screen line holding the nearest-appointment label.
    /// </summary>
    private List<string> Doctors() =>
        Screen.Split('\n').Where(line => line.Contains("نزدیک\u200Cترین نوبت")).ToList();

    /// <summary>
    /// Lines are trimmed and must equal a status word exactly, so longer text that contains one is
    /// not counted.
    /// </summary>
    private List<string> Statuses() =>
        Screen.Split('\n').Select(line => line.Trim())
            .Where(line => line is "رزروشده" or "انجام\u200Cشده" or "لغوشده").ToList();

    /// <summary>
    /// ItemsSource is cast to the item type. A list of another type throws, and a null source fails
    /// in ToList.
    /// </summary>
    private List<DayItem> Days() =>
        OnPage(p => ((IEnumerable<DayItem>)p.FindByName<CollectionView>("DayList").ItemsSource).ToList());

    private List<SlotOutput> Slots() =>
        OnPage(p => ((IEnumerable<SlotOutput>)p.FindByName<CollectionView>("SlotList").ItemsSource).ToList());
}
