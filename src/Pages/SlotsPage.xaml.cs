/*
 * Lets the user pick a day and then a free slot of one doctor's schedule before booking. Shell
 * sets ChartId, PersonId, DoctorName and CenterTitle from the navigation query, and the first
 * OnAppearing reads ChartId and PersonId, so both must be set by then. The first appearance loads
 * the days and selects the first one. Selecting a day loads that day's slots. Tapping a selectable
 * slot opens BookingPage with the slot's id and its display text. Every API call shares the busy
 * spinner and the message label.
 */
using PrineVex.Models;
using PrineVex.Services;

namespace PrineVex.Pages;

[QueryProperty(nameof(ChartId), "chartId")]
[QueryProperty(nameof(PersonId), "personId")]
[QueryProperty(nameof(DoctorName), "doctorName")]
[QueryProperty(nameof(CenterTitle), "centerTitle")]
public partial class SlotsPage : ContentPage
{
    private readonly QuarezaApiClient _api;
    /// <summary>
    /// The day whose slots are shown; SelectDayAsync compares against it to drop late replies.
    /// </summary>
    private DayItem? _selectedDay;
    /// <summary>
    /// Set before the first await, so an appearance during the first load does not start a second
    /// one.
    /// </summary>
    private bool _loaded;

    public int ChartId { get; set; }
    public int PersonId { get; set; }

    public string DoctorName
    {
        // The label itself holds the value, so an unset name reads as "" rather than null.
        get => DoctorLabel.Text ?? "";
        set
        {
            DoctorLabel.Text = value;
            // The doctor's name doubles as the page title.
            Title = value;
        }
    }

    public string CenterTitle
    {
        get => CenterLabel.Text ?? "";
        set => CenterLabel.Text = value;
    }

    public SlotsPage(QuarezaApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Days load once; coming back from booking keeps the chosen day.
        if (_loaded) return;
        // Set before awaiting, so the load runs at most once per page instance, even if it fails.
        _loaded = true;

        SetBusy(true);
        var result = await _api.GetDaysAsync(ChartId, PersonId);
        SetBusy(false);
        if (!result.Result)
        {
            ShowMessage(result.Message);
            return;
        }
        HideMessage();

        // Null data gives an empty list. Each day is wrapped in a DayItem so its selection state
        // can change without rebuilding the list.
        var days = (result.Data ?? [])
            .Select(d => new DayItem { DayTitle = d.DayTitle, PersianDate = d.PersianDate })
            .ToList();
        DayList.ItemsSource = days;
        // With no days, no day is selected and the slot list keeps whatever it showed before.
        if (days.Count > 0)
            await SelectDayAsync(days[0]);
    }

    private async void OnDayTapped(object? sender, TappedEventArgs e)
    {
        // The tapped Border's BindingContext is the day item it renders; any other sender is
        // ignored.
        if (sender is not Border { BindingContext: DayItem day }) return;
        await SelectDayAsync(day);
    }

    private async Task SelectDayAsync(DayItem day)
    {
        // Each cell raises its own colour changes, so only the two cells involved redraw and the
        // day list is not reloaded.
        if (_selectedDay != null)
            _selectedDay.IsSelected = false;
        // Marked before the request, so the tapped cell highlights while its slots load.
        day.IsSelected = true;
        _selectedDay = day;

        SetBusy(true);
        var result = await _api.GetSlotsAsync(ChartId, PersonId, day.PersianDate);
        SetBusy(false);
        // An answer for a day the user has already left is dropped.
        if (!ReferenceEquals(day, _selectedDay)) return;
        if (!result.Result)
        {
            ShowMessage(result.Message);
            return;
        }
        HideMessage();
        // Null data clears the list instead of leaving the previous day's slots.
        SlotList.ItemsSource = result.Data ?? [];
    }

    private async void OnSlotTapped(object? sender, TappedEventArgs e)
    {
        // Taps on slots that are not selectable do nothing.
        if (sender is not Border { BindingContext: SlotOutput slot } || !slot.IsSelectable) return;
        await Shell.Current.GoToAsync(nameof(BookingPage), new Dictionary<string, object>
        {
            ["workScheduleId"] = slot.WorkScheduleId,
            ["doctorName"] = DoctorName,
            ["centerTitle"] = CenterTitle,
            // The same "day · date · hour" form that the appointment list shows.
            ["whenText"] = new AppointmentOutput
            {
                DayTitle = slot.DayTitle,
                PersianDate = slot.PersianDate,
                HourStart = slot.HourStart
            }.WhenFull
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
        // A null or blank message hides the label instead of showing an empty line.
        MessageLabel.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private void HideMessage() => MessageLabel.IsVisible = false;
}
