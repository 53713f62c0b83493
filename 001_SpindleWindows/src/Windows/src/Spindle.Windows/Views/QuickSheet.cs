using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Spindle.Platform;

namespace Spindle.Windows.Views;

/// <summary>
/// One row in the quick sheet: a leading control, two lines of text and an
/// indicator on the side.
/// </summary>
public sealed record QuickRow(
    string Id,
    string Title,
    string Detail,
    string Primary,
    Func<Task> Run,
    string? Section = null,
    Control? Leading = null,
    string? Meta = null,
    /// <summary>Leave the sheet open after <see cref="Run"/> finishes.</summary>
    bool KeepOpen = false,
    bool Blocked = false);
