// Stand-in for the phone's screen: prints the top page as text and numbers what one can act on.
// A CollectionView's items are built from its ItemTemplate with the item as BindingContext, as
// the platform does, and kept while the item is shown so that a tap reaches the same view.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;

namespace Phone;

internal sealed class Screen
{
    private readonly ConditionalWeakTable<CollectionView, ConditionalWeakTable<object, View>> _itemViews = new();
    private readonly List<View> _actions = new();
    private readonly StringBuilder _text = new();

    public string Render(PhoneHost host)
    {
        _actions.Clear();
        _text.Clear();
        var page = host.TopPage;
        _text.AppendLine($"== {page?.Title} ==");
        if (page is ContentPage { Content: { } content })
            Walk(content, 0, inTappable: false);
        if (host.Window.Page is Shell { CurrentItem: { } bar })
        {
            var tabs = Tabs(bar).Select((s, i) => $"[{i + 1}] {s.Title}{(s == bar.CurrentItem ? " *" : "")}");
            _text.AppendLine("tabs: " + string.Join("  ", tabs));
        }
        return _text.ToString();
    }

    public string RenderAlert(PhoneHost.Alert alert)
    {
        var text = new StringBuilder($"== alert: {alert.Title} ==\n");
        if (!string.IsNullOrWhiteSpace(alert.Message))
            text.AppendLine(alert.Message);
        for (int i = 0; i < alert.Buttons.Count; i++)
            text.AppendLine($"[{i + 1}] ({alert.Buttons[i]})");
        return text.ToString();
    }

    /// <summary>What a number or a text on the last screen names.</summary>
    public View? Find(string numberOrText) =>
        int.TryParse(numberOrText, out int n)
            ? (n >= 1 && n <= _actions.Count ? _actions[n - 1] : null)
            : _actions.FirstOrDefault(v => Caption(v) == numberOrText)
              ?? _actions.FirstOrDefault(v => Caption(v).Contains(numberOrText));

    public ShellSection? FindTab(ShellItem bar, string numberOrTitle)
    {
        var tabs = Tabs(bar);
        return int.TryParse(numberOrTitle, out int n)
            ? tabs.ElementAtOrDefault(n - 1)
            : tabs.FirstOrDefault(s => s.Title == numberOrTitle);
    }

    private static List<ShellSection> Tabs(ShellItem bar) => bar.Items.Where(s => s.IsVisible).ToList();

    private void Walk(IVisualTreeElement element, int depth, bool inTappable)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        switch (element)
        {
            case Label label when !inTappable:
                Line(depth, LabelText(label));
                return;
            case Button button:
                Line(depth, $"{Number(button)} ({button.Text}){(button.IsEnabled ? "" : " (disabled)")}");
                return;
            case Entry entry:
                Line(depth, string.IsNullOrEmpty(entry.Text)
                    ? $"{Number(entry)} entry: ({entry.Placeholder})"
                    : $"{Number(entry)} entry: {entry.Text}");
                return;
            case View view when !inTappable && Tappable(view) != null:
                Line(depth, $"{Number(view)} {Caption(view)}");
                inTappable = true;
                break;
            case CollectionView list:
                WalkItems(list, depth, inTappable);
                return;
        }
        foreach (var child in element.GetVisualChildren())
            Walk(child, depth + 1, inTappable);
    }

    private void WalkItems(CollectionView list, int depth, bool inTappable)
    {
        // Every item of ItemsSource is listed at once, and IsGrouped, Header and Footer are not
        // rendered, unlike a real CollectionView, which shows those and builds views only for the
        // items in view.
        var items = (list.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? [];
        if (items.Count == 0)
        {
            if (list.EmptyView is IVisualTreeElement empty)
                Walk(empty, depth + 1, inTappable);
            else if (list.EmptyView is string emptyText)
                Line(depth + 1, emptyText);
            return;
        }
        var views = _itemViews.GetOrCreateValue(list);
        foreach (var item in items)
        {
            var view = views.GetValue(item, _ =>
            {
                var template = list.ItemTemplate is DataTemplateSelector selector
                    ? selector.SelectTemplate(item, list)
                    : list.ItemTemplate;
                var built = (View)template.CreateContent();
                built.BindingContext = item;
                return built;
            });
            Walk(view, depth + 1, inTappable);
        }
    }

    public static TapGestureRecognizer? Tappable(View view) =>
        view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();

    private string Number(View view)
    {
        _actions.Add(view);
        return $"[{_actions.Count}]";
    }

    private void Line(int depth, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text))
            _text.Append(' ', Math.Min(depth, 12)).AppendLine(text.Replace("\n", " / "));
    }

    private static string LabelText(Label label) =>
        label.FormattedText?.ToString() is { Length: > 0 } formatted ? formatted : label.Text ?? "";

    /// <summary>A button's text, an entry's text, or the visible labels inside a tappable view.</summary>
    private static string Caption(View view) => view switch
    {
        Button button => button.Text ?? "",
        Entry entry => entry.Text ?? entry.Placeholder ?? "",
        _ => string.Join(" | ", Labels(view).Where(t => !string.IsNullOrWhiteSpace(t)))
    };

    private static IEnumerable<string> Labels(IVisualTreeElement element)
    {
        if (element is VisualElement { IsVisible: false })
            return [];
        if (element is Label label)
            return [LabelText(label).Replace("\n", " / ")];
        return element.GetVisualChildren().SelectMany(Labels);
    }
}
