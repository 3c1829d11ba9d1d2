/*
 * Shows the API's city list with disabled cities filtered out, and opens the doctors page with the
 * tapped city's code and title. The logo and list load on first appearance only, and
 * pull-to-refresh reloads the list. A failed call shows the returned message instead.
 */
using PrineVex.Models;
using PrineVex.Services;

namespace PrineVex.Pages;

public partial class CitiesPage : ContentPage
{
    private readonly QuarezaApiClient _api;
    private readonly BrandConfig _brand;
    /// <summary>
    /// Set before the first load, so returning to the page does not fetch again.
    /// </summary>
    private bool _loaded;
    private bool _logoLoaded;

    public CitiesPage(QuarezaApiClient api, BrandConfig brand)
    {
        InitializeComponent();
        _api = api;
        _brand = brand;
    }

    private void LoadLogo()
    {
        var url = _brand.ApiBaseUrl + "img/logo.png";
        LogoImage.Source = ImageSource.FromUri(new Uri(url));
        LogoImage.IsVisible = true;
        // When loading finishes, the image stays visible only if Source is still set.
        LogoImage.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Image.IsLoading) && !LogoImage.IsLoading)
                LogoImage.IsVisible = LogoImage.Source != null;
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!_logoLoaded)
        {
            _logoLoaded = true;
            LoadLogo();
        }
        if (_loaded) return;
        _loaded = true;
        await LoadAsync();
    }

    private async void OnRefreshing(object? sender, EventArgs e)
    {
        await LoadAsync();
        // The spinner stops only after LoadAsync finishes, whether it succeeded or showed an
        // error.
        Refresher.IsRefreshing = false;
    }

    private async Task LoadAsync()
    {
        var result = await _api.GetCitiesAsync();
        if (!result.Result)
        {
            MessageLabel.Text = result.Message;
            MessageLabel.IsVisible = true;
            return;
        }

        MessageLabel.IsVisible = false;
        // A null Data gives an empty list instead of an exception.
        CityList.ItemsSource = (result.Data ?? new())
            .Where(c => !c.Disabled)
            .ToList();
    }

    private async void OnCityTapped(object? sender, TappedEventArgs e)
    {
        // Other senders, or a Border without a CityOutput context, are ignored.
        if (sender is not Border { BindingContext: CityOutput city }) return;
        await Shell.Current.GoToAsync(nameof(DoctorsPage), new Dictionary<string, object>
        {
            ["city"] = city.Code,
            ["cityTitle"] = city.Title,
        });
    }
}
