/*
 * Shows a modal sheet with one name field and returns the trimmed text on save, or null when the
 * dialog ends without a save. Blank input keeps the sheet open with a field error, and Enter in
 * the box acts as the save button. For example, "  Acme " comes back as "Acme".
 */
using Avalonia.Controls;
using Avalonia.Input;
using Spindle.Core;

namespace Spindle.Windows.Views;

/// <summary>Tiny "type a name" sheet shared by the client/project pages.</summary>
internal static class NameSheet
{
    public static async Task<string?> Ask(MainWindow owner, string title, string placeholder, string saveLabel, string current = "")
    {
        var name = Ui.Named(new TextBox { PlaceholderText = placeholder, Text = current }, "SheetName");
        var field = new FormField("Name", name);
        string? result = null;
        var save = Ui.Named(Ui.Button(saveLabel, () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) { field.Error = "Enter a name."; return; }
            result = name.Text.Trim();
            owner.Dialogs.Close(true);
        }, "primary"), "SheetSave");
        name.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { save.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); e.Handled = true; } };
        // Focus is posted to the dispatcher so that it runs once the box is in the visual tree.
        // Selecting all lets typing replace the current name.
        name.AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            name.Focus();
            name.SelectAll();
        });
        await ProjectEditor.Dialog(owner, Ui.Stack(16, Ui.Text(title, "subtitle"), field), save, 400);
        return result;
    }
}
