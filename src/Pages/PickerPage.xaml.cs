/*
 * Shows lookup options on a pushed page with a search box and returns the user's choice as an
 * awaited result. PickAsync builds the list, pushes the page and hands back a task. A tap
 * completes that task with the item; any other way of leaving completes it with null. Filtering
 * always works from the full list kept in _all.
 */
using PrineVex.Models;

namespace PrineVex.Pages;

public partial class PickerPage : ContentPage
{
    private TaskCompletionSource<LookupOutput?>? _completion;
    private List<LookupOutput> _all = new();

    public PickerPage()
    {
        InitializeComponent();
    }

    public Task<LookupOutput?> PickAsync(INavigation navigation, string title,
                                         string allLabel, IEnumerable<LookupOutput> options)
    {
        Title = title;

        // An entry labelled allLabel is added before sorting, so it always stays first and can be
        // picked like any option.
        _all = new List<LookupOutput> { new() { Code = "", Title = allLabel } };
        // Disabled or untitled options are dropped; the rest sort by title ignoring case, under
        // Persian culture rules.
        _all.AddRange(options.Where(o => !o.Disabled && !string.IsNullOrWhiteSpace(o.Title))
                             .OrderBy(o => o.Title, StringComparer.Create(new System.Globalization.CultureInfo("fa-IR"), true)));

        OptionList.ItemsSource = _all;

        _completion = new TaskCompletionSource<LookupOutput?>();
        // The push is not awaited; the returned task completes only when the user taps or leaves.
        navigation.PushAsync(this);
        return _completion.Task;
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        var term = (e.NewTextValue ?? "").Trim();
        // Clearing the search restores the full list, and the leading entry is kept only if its
        // label matches the term.
        OptionList.ItemsSource = term.Length == 0
            ? _all
            : _all.Where(o => o.Title.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private async void OnOptionTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border { BindingContext: LookupOutput item }) return;
        _completion?.TrySetResult(item);
        // Clearing here makes the OnDisappearing triggered by the pop do nothing, so the tapped
        // item is not replaced by null.
        _completion = null;
        await Navigation.PopAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        _completion?.TrySetResult(null);
        _completion = null;
        return base.OnBackButtonPressed();
    }

    // The navigation bar's back arrow pops the page without OnBackButtonPressed, so leaving by
    // any way ends the pick with null; after a tap or back press the completion is already cleared.
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _completion?.TrySetResult(null);
        _completion = null;
    }
}
