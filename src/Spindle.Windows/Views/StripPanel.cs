using Avalonia;
using Avalonia.Controls;

namespace Spindle.Windows.Views;

/// <summary>
/// A strip laid out in fractions of the clock's whole range.
/// </summary>
/// <remarks>
/// The banded figures and the agent bands must align under every scale, so they
/// are given their exact place as a fraction of the day.
/// </remarks>
internal sealed class StripPanel : Panel
{
    /// <summary>An element and the fraction of the width it should occupy.</summary>
    private readonly Dictionary<Control, Slot> slots = [];

    /// <summary>
    /// Places an element between two fractions of the width.
    /// </summary>
    /// <param name="height">The height the element is given.</param>
    public void Add(Control child, double from, double? to, double top, double height,
        bool centered = false, double minimum = 0)
    {
        slots[child] = new Slot(from, to, top, height, centered, minimum);
        Children.Add(child);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Width is unbounded so that DesiredSize holds the natural width used by slots without an
        // end. Children with no slot are measured at zero height.
        foreach (var child in Children)
            child.Measure(new Size(double.PositiveInfinity,
                slots.TryGetValue(child, out var slot) ? slot.Height : 0));

        return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = finalSize.Width;
        foreach (var child in Children)
        {
            // Children added without Add have no slot and are never arranged.
            if (!slots.TryGetValue(child, out var slot)) continue;
            var (from, to, top, height, centered, minimum) = slot;
            var x = from * width;
            // With an end, the span scales with the width but never drops below the minimum. For
            // example, 0.25 to 0.5 at 800 wide gives x 200 and width 200.
            var elementWidth = to is { } end ? Math.Max(minimum, (end - from) * width) : child.DesiredSize.Width;
            // Centered slots treat From as the midpoint and are kept inside the strip. For
            // example, 0.99 at 800 wide with a 40-wide element gives 772, clamped to 760.
            if (centered) x = Math.Clamp(x - elementWidth / 2, 0, Math.Max(0, width - elementWidth));
            child.Arrange(new Rect(x, top, elementWidth, height));
        }
        return finalSize;
    }

    /// <summary>Where an element sits in its lane.</summary>
    private sealed record Slot(double From, double? To, double Top, double Height,
        bool Centered, double Minimum);
}
