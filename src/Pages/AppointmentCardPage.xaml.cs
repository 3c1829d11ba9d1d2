/*
 * Shows a confirmation card for a booked appointment, built from values passed in the Shell
 * navigation query. The card is redrawn each time the page appears. Render parses the amount to
 * choose the headline and whether the payment box shows, then rebuilds the detail rows through
 * AddRow. Two buttons navigate to absolute Shell routes.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace PrineVex.Pages;

[QueryProperty(nameof(TrackingCode), "tracking")]
[QueryProperty(nameof(DoctorName), "doctor")]
[QueryProperty(nameof(CenterTitle), "center")]
[QueryProperty(nameof(PatientName), "patient")]
[QueryProperty(nameof(WhenText), "when")]
[QueryProperty(nameof(Amount), "amount")]
public partial class AppointmentCardPage : ContentPage
{
    /// <summary>
    /// Shell fills each property from its query key; the empty defaults keep Render working when a
    /// key is absent.
    /// </summary>
    public string TrackingCode { get; set; } = "";
    public string DoctorName   { get; set; } = "";
    public string CenterTitle  { get; set; } = "";
    public string PatientName  { get; set; } = "";
    public string WhenText     { get; set; } = "";
    /// <summary>
    /// Kept as text because it arrives from the query string; Render does the numeric parsing.
    /// </summary>
    public string Amount       { get; set; } = "0";

    public AppointmentCardPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Query values are applied after construction, so rendering here sees them and refreshes
        // on every return to the page.
        Render();
    }

    private void Render()
    {
        // A missing or non-numeric value such as "abc" becomes 0; "150000" is shown with N0
        // grouping, e.g. 150,000.
        long amount = long.TryParse(Amount, out var a) ? a : 0;

        TrackingLabel.Text = string.IsNullOrWhiteSpace(TrackingCode)
            ? ""
            : "کد پیگیری " + TrackingCode;

        // Only a positive amount counts as a payment due; zero or negative takes the no-payment
        // headline.
        if (amount > 0)
        {
            HeadlineLabel.Text = "نوبت شما رزرو شد";
            PaymentAmountLabel.Text = $"مبلغ قابل پرداخت: {amount:N0} ریال";
            PaymentBorder.IsVisible = true;
        }
        else
        {
            HeadlineLabel.Text = "نوبت شما ثبت شد";
            PaymentBorder.IsVisible = false;
        }

        // Cleared first so repeated OnAppearing calls do not stack duplicate rows.
        DetailStack.Children.Clear();
        AddRow("بیمار", PatientName);
        AddRow("پزشک",  DoctorName);
        AddRow("مرکز",  CenterTitle);
        AddRow("زمان",  WhenText, isLast: true);
    }

    private void AddRow(string label, string value, bool isLast = false)
    {
        // A blank value adds neither a row nor its separator.
        if (string.IsNullOrWhiteSpace(value)) return;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
            },
            Padding = new Thickness(0, 9),
        };

        grid.Add(new Label
        {
            Text = label,
            FontSize = 12.5,
            TextColor = (Color)Application.Current!.Resources["InkMuted"],
            VerticalOptions = LayoutOptions.Center,
        }, 0, 0);

        grid.Add(new Label
        {
            Text = value,
            FontFamily = "YekanMedium",
            FontSize = 13.5,
            HorizontalTextAlignment = TextAlignment.End,
            TextColor = (Color)Application.Current!.Resources["Ink"],
            VerticalOptions = LayoutOptions.Center,
        }, 1, 0);

        DetailStack.Children.Add(grid);

        // The final row gets no divider line beneath it.
        if (!isLast)
        {
            DetailStack.Children.Add(new BoxView
            {
                HeightRequest = 1,
                Color = (Color)Application.Current!.Resources["LineSoft"],
            });
        }
    }

    private async void OnMyAppointmentsClicked(object? sender, EventArgs e)
    {
        // The "//" prefix navigates to an absolute route rather than pushing onto the current
        // stack.
        await Shell.Current.GoToAsync("//appointments");
    }

    private async void OnHomeClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//cities");
    }
}
