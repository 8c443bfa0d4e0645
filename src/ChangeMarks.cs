using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;

namespace BriroVex;

/// <summary>
/// Tracks the value of each added control against a captured baseline. A control whose value
/// differs gets the "changed" class on its label, or on itself when it has none and sits in no row.
/// </summary>
internal sealed class ChangeMarks
{
    private readonly List<(Func<object?> Read, StyledElement Mark)> tracked = [];
    private readonly List<object?> baseline = [];
    private int batching;

    /// <summary>Raised after any tracked value changes, once for a whole batch.</summary>
    internal event Action? Changed;

    internal bool Dirty => tracked.Where((item, index) => !Equals(item.Read(), baseline[index])).Any();

    internal void Add(Control control, StyledElement? label = null)
    {
        // An editable combo box is read by its text, so a typed value counts as a change too.
        (AvaloniaProperty[] Properties, Func<object?> Read) watch = control switch
        {
            ComboBox box => ([SelectingItemsControl.SelectedItemProperty, ComboBox.TextProperty],
                () => box.IsEditable ? box.Text : box.SelectedItem),
            ToggleButton toggle => ([ToggleButton.IsCheckedProperty], () => toggle.IsChecked),
            RangeBase range => ([RangeBase.ValueProperty], () => range.Value),
            TextBox text => ([TextBox.TextProperty], () => text.Text),
            _ => throw new ArgumentException("Unsupported control: " + control.GetType().Name),
        };
        tracked.Add((watch.Read, label ?? RowLabel(control) ?? control));
        baseline.Add(watch.Read());
        control.PropertyChanged += (_, change) =>
        {
            if (watch.Properties.Contains(change.Property)) Update();
        };
    }

    /// <summary>The current values become the clean baseline.</summary>
    internal void Capture()
    {
        for (int index = 0; index < tracked.Count; index++)
            baseline[index] = tracked[index].Read();
        Update();
    }

    /// <summary>Runs a block of changes, then marks and reports them as one change.</summary>
    internal void Batch(Action action)
    {
        batching++;
        try { action(); }
        finally { batching--; }
        Update();
    }

    private void Update()
    {
        if (batching > 0) return;
        // Controls can share a label, which stays marked while any of them differs.
        var changed = tracked.Where((item, index) => !Equals(item.Read(), baseline[index])).Select(item => item.Mark).ToHashSet();
        foreach (var item in tracked) item.Mark.Classes.Set("changed", changed.Contains(item.Mark));
        Changed?.Invoke();
    }

    /// <summary>
    /// The label of the row (a Grid with the "row" class, its label first) that holds the control,
    /// directly or inside a panel in it.
    /// </summary>
    private static TextBlock? RowLabel(Control control) =>
        control.GetLogicalAncestors().OfType<Grid>().FirstOrDefault(grid => grid.Classes.Contains("row"))
            ?.Children.FirstOrDefault() as TextBlock;
}
