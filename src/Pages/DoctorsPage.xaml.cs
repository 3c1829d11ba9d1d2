/*
 * Shows a paged list of doctors for the city passed in through Shell query parameters, optionally
 * filtered by a specialty chosen from a list fetched once. The first appearance loads the
 * specialties and then page one. Refreshing or picking a specialty reloads from page one, and
 * reaching the list end appends the next page of 20. A shared _loading flag, page counter and
 * total count drop overlapping loads and stop paging once every doctor is shown.
 */
using System.Collections.ObjectModel;
using PrineVex.Models;
using PrineVex.Services;

namespace PrineVex.Pages;

[QueryProperty(nameof(CityCode), "city")]
[QueryProperty(nameof(CityTitle), "cityTitle")]
public partial class DoctorsPage : ContentPage
{
    private readonly QuarezaApiClient _api;
    /// <summary>
    /// Set as the list's ItemsSource, so Add and Clear update the screen directly.
    /// </summary>
    private readonly ObservableCollection<DoctorOutput> _doctors = new();

    private string _specialty = "";

    private List<LookupOutput> _specialties = new();

    private int _page = 1;
    private int _totalCount;
    private bool _loading;
    /// <summary>
    /// Set before the awaits, so coming back to the page never refetches.
    /// </summary>
    private bool _filtersLoaded;

    public string CityCode { get; set; } = "";

    public string CityTitle
    {
        get => Title ?? "";
        // A blank city falls back to a fixed title.
        set => Title = string.IsNullOrWhiteSpace(value) ? "انتخاب پزشک" : $"پزشکان {value}";
    }

    public DoctorsPage(QuarezaApiClient api)
    {
        InitializeComponent();
        _api = api;
        DoctorList.ItemsSource = _doctors;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_filtersLoaded) return;
        _filtersLoaded = true;
        await LoadFiltersAsync();
        await LoadPageAsync(reset: true);
    }

    private async void OnRefreshing(object? sender, EventArgs e)
    {
        await LoadPageAsync(reset: true);
        // The spinner is cleared even when the load was dropped because another was running.
        Refresher.IsRefreshing = false;
    }

    private async Task LoadFiltersAsync()
    {
        var result = await _api.GetFiltersAsync(CityCode);
        // On failure the previous specialty list, initially empty, is kept and no message is
        // shown.
        if (!result.Result || result.Data is null) return;
        _specialties = result.Data.Specialties;
    }

    private async void OnPickSpecialtyClicked(object? sender, TappedEventArgs e)
    {
        var picked = await new PickerPage().PickAsync(Navigation, "انتخاب تخصص", "همه تخصص‌ها", _specialties);
        if (picked is null) return;
        _specialty = picked.Code;
        SpecialtyLabel.Text = picked.Title;
        await LoadPageAsync(reset: true);
    }

    private async Task LoadPageAsync(bool reset)
    {
        // Calls made while a load is in flight are ignored, not queued.
        if (_loading) return;
        _loading = true;
        if (reset) { _page = 1; _totalCount = 0; }
        SetBusy(true);
        var result = await _api.GetDoctorsAsync(CityCode, null, null, _specialty, _page, 20);
        SetBusy(false);
        if (!result.Result || result.Data is null)
        {
            ShowMessage(result.Message);
            _loading = false;
            return;
        }
        HideMessage();
        // The list is cleared only after success, so a failed refresh keeps the old items visible.
        if (reset) _doctors.Clear();
        foreach (var doctor in result.Data.Items)
            _doctors.Add(doctor);
        _totalCount = result.Data.TotalCount;
        _loading = false;
    }

    private async void OnLoadMore(object? sender, EventArgs e)
    {
        // With 45 doctors in total and 40 shown, this asks for page 3, which adds 5. At 45 further
        // calls return.
        if (_loading || _doctors.Count == 0 || _doctors.Count >= _totalCount) return;
        _page++;
        await LoadPageAsync(reset: false);
    }

    private async void OnDoctorTapped(object? sender, TappedEventArgs e)
    {
        // Only taps on a Border bound to a doctor navigate.
        if (sender is not Border { BindingContext: DoctorOutput doctor }) return;
        await Shell.Current.GoToAsync(nameof(SlotsPage),
            new Dictionary<string, object>
            {
                ["chartId"] = doctor.ChartId,
                ["personId"] = doctor.PersonId,
                ["doctorName"] = doctor.FullName,
                ["centerTitle"] = doctor.CenterTitle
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
        MessageLabel.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private void HideMessage() => MessageLabel.IsVisible = false;
}
