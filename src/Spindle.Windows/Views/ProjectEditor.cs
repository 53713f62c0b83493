/*
 * Builds and shows a modal sheet for creating or editing a project. Its controls are filled from
 * the existing project or from catalog and workspace defaults. On the main button it checks the
 * name, estimate and rate, optionally creates a new client, then sends a create or update request.
 * After success it reloads the catalog, shows a notice, closes the sheet with true and runs the
 * caller's callback; any exception's message appears in an inline error label instead. Dialog
 * supplies the shared sheet frame and ToggleRow the label-and-switch layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views.Shell;

namespace Spindle.Windows.Views;

internal static class ProjectEditor
{
    // Opens the project sheet; `project` null creates one, otherwise it saves in place.
    public static async Task Show(MainWindow owner, ProjectResponse? project, Action done)
    {
        var catalog = owner.Catalog;
        var name = new TextBox { Text = project?.Name ?? "", Name = "ProjectName" };
        // Archived clients are dropped except the one the project already uses, so editing such a
        // project still shows its client selected.
        var clients = catalog.Clients
            .Where(c => c.ArchivedAt == null || c.Id == project?.ClientId)
            .OrderBy(c => c.Name).ToArray();
        // Index 0 means no client, and indices 1 to clients.Length map to clients[index - 1]; for
        // admins the extra last index is the new-client entry.
        var clientNames = new List<string> { "No client" };
        clientNames.AddRange(clients.Select(c => c.Name));
        if (owner.IsAdmin) clientNames.Add("New client…");
        var id = project?.ClientId;
        var client = new ComboBox
        {
            ItemsSource = clientNames,
            SelectedIndex = id == null ? 0 : Array.FindIndex(clients, c => c.Id == id) + 1,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var newClient = new TextBox { PlaceholderText = "Client name", IsVisible = false };
        // The IsAdmin check matters because for non-admins the last entry is a real client. The
        // box's visibility is what Save uses to decide whether to create a client.
        client.SelectionChanged += (_, _) => newClient.IsVisible = owner.IsAdmin && client.SelectedIndex == clientNames.Count - 1;

        // An empty or missing stored color counts as none, so the catalog's suggested next color
        // is used.
        var color = project?.Color is { Length: > 0 } existing ? existing : catalog.NextColor;
        var swatches = new WrapPanel();
        // Rebuilds every swatch on each pick so only the chosen one carries the checkmark; a click
        // sets the captured color that Save later sends.
        void Paint()
        {
            swatches.Children.Clear();
            foreach (var hex in Catalog.Colors)
            {
                // Compared without case, so a stored color in different letter case still shows as
                // chosen.
                var chosen = string.Equals(hex, color, StringComparison.OrdinalIgnoreCase);
                var swatch = new Button
                {
                    Width = 22, Height = 22, MinHeight = 0, Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(11),
                    Background = Ui.ProjectBrush(hex),
                    BorderThickness = new Thickness(0),
                    Margin = new Thickness(0, 0, 5, 5),
                    Content = chosen ? Ui.Res(Ui.Icon("IconCheckmark", "small"),
                        TemplatedControl.ForegroundProperty, "OnCriticalBrush") : null
                };
                var button = Ui.Tip(Ui.Spoken(swatch, hex), hex);
                button.Click += (_, _) => { color = hex; Paint(); };
                swatches.Children.Add(button);
            }
        }
        Paint();

        var currency = owner.Rules.Settings.Currency is { Length: > 0 } c ? c : "EUR";
        var estimate = new TextBox { PlaceholderText = "Optional",
            Text = project?.EstimateSeconds is long s ? (s / 3600m).ToString("0.##", CultureInfo.CurrentCulture) : "" };
        var workspaceRate = owner.Rules.Settings.DefaultHourlyRate;
        var rate = new TextBox
        {
            PlaceholderText = workspaceRate is decimal amount
                ? $"Member rates, or {ReportFormat.Money(amount, currency)}" : "Member rates",
            Text = project?.HourlyRate is decimal r ? r.ToString("0.##", CultureInfo.CurrentCulture) : ""
        };
        // Disabled for non-admins; Save sends the stored rate back for them whatever this box
        // holds.
        rate.IsEnabled = owner.IsAdmin;
        var billable = new ToggleSwitch { IsChecked = project?.IsBillable ?? true, OnContent = "", OffContent = "" };
        var isPrivate = new ToggleSwitch { IsChecked = project?.IsPrivate ?? false, OnContent = "", OffContent = "" };

        var error = Ui.Wrapped("", "critical");
        error.IsVisible = false;
        var nameField = new FormField("Name", name);
        var estimateField = new FormField("Estimate (hours)", estimate);
        var rateField = new FormField($"Hourly rate ({currency})", rate);

        // A client made by a save that failed after it is used again rather than made twice.
        ClientResponse? madeClient = null;
        async Task Save()
        {
            // All three fields are checked before the early return, so every field error shows at
            // once rather than one per click.
            nameField.Error = string.IsNullOrWhiteSpace(name.Text) ? "Enter a name." : null;
            decimal? hours = null;
            if ((estimate.Text ?? "").Trim().Length > 0)
            {
                // A comma is turned into a dot and parsed with the invariant culture, so "1,5" and
                // "1.5" both mean 1.5 hours; the estimate must be above zero, while the rate below
                // may be zero.
                if (decimal.TryParse(estimate.Text!.Replace(',', '.'), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var h) && h > 0) { hours = h; estimateField.Error = null; }
                else estimateField.Error = "Enter the hours, e.g. 40.";
            }
            else estimateField.Error = null;
            decimal? amount = null;
            if ((rate.Text ?? "").Trim().Length > 0)
            {
                if (decimal.TryParse(rate.Text!.Replace(',', '.'), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var a) && a >= 0) { amount = a; rateField.Error = null; }
                else rateField.Error = "Enter an amount, e.g. 80.";
            }
            else rateField.Error = null;
            if (nameField.Error != null || estimateField.Error != null || rateField.Error != null) return;
            try
            {
                // Both index 0 and the new-client entry (clients.Length + 1) fall outside the
                // range and give null here.
                Guid? clientId = client.SelectedIndex > 0 && client.SelectedIndex <= clients.Length
                    ? clients[client.SelectedIndex - 1].Id : null;
                if (newClient.IsVisible)
                {
                    // Throwing sends this message through the catch to the same inline label that
                    // shows failed API calls.
                    if (string.IsNullOrWhiteSpace(newClient.Text)) throw new InvalidOperationException("Enter the new client's name.");
                    // A client made by an earlier failed save is reused only while the typed name
                    // is unchanged; a different name creates another client.
                    if (madeClient?.Name != newClient.Text.Trim())
                        madeClient = await owner.Api.CreateClientAsync(owner.WorkspaceId, new ClientRequest { Name = newClient.Text.Trim() });
                    clientId = madeClient.Id;
                }
                var request = new ProjectRequest
                {
                    Name = name.Text!.Trim(), ClientId = clientId, Color = color,
                    IsBillable = billable.IsChecked ?? false, IsPrivate = isPrivate.IsChecked ?? false,
                    EstimateSeconds = hours is decimal h ? (long)(h * 3600) : null,
                    // Only an admin edits the rate; for anyone else the stored one is sent back.
                    HourlyRate = owner.IsAdmin ? amount : project?.HourlyRate,
                    BillingMode = project?.BillingMode,
                    DailyHours = project?.DailyHours, SeparateBilledTime = project?.SeparateBilledTime
                };
                if (project == null) await owner.Api.CreateProjectAsync(owner.WorkspaceId, request);
                else await owner.Api.UpdateProjectAsync(owner.WorkspaceId, project.Id, request);
                // The reload is awaited before the notice and close, so the catalog already holds
                // the saved project when done() runs.
                await owner.ReloadCatalogAsync();
                owner.Notify(project == null ? $"Project “{request.Name}” created" : "Project saved",
                    NoticeKind.Success);
                owner.Dialogs.Close(true);
                done();
            }
            catch (Exception error) { ShowError(error.Message); }
        }

        void ShowError(string? text)
        {
            error.Text = text;
            error.IsVisible = true;
        }

        var form = Ui.Stack(16,
            Ui.Text(project == null ? "New project" : "Edit project", "subtitle"),
            error,
            nameField,
            new FormField("Client", Ui.Stack(8, client, newClient)),
            Ui.Stack(8, Ui.Text("Color", "medium"), swatches),
            Ui.Columns("*,*", 16, estimateField, rateField),
            ToggleRow("Billable", "New time on this project is billable by default.", billable),
            ToggleRow("Private", "Only project members and admins can see it.", isPrivate));
        // The sheet is 480 wide; the main button gets the name SaveProject, like the name box's
        // ProjectName.
        await Dialog(owner, form,
            Ui.Named(Ui.Button(project == null ? "Create project" : "Save", Save, owner.Notify, "primary"), "SaveProject"), 480);
    }

    // Wraps the form in a scrollable sheet with a Cancel button and the main action in a footer bar.
    internal static Task Dialog(MainWindow owner, Control form, Button main, double width)
    {
        // No bottom margin is needed beyond 20 because the footer bar sits directly below the
        // form.
        form.Margin = new Thickness(24, 24, 24, 20);
        var cancel = Ui.Button("Cancel", () => owner.Dialogs.Close(false));
        var bar = Ui.Row(8, cancel, main);
        bar.HorizontalAlignment = HorizontalAlignment.Right;
        var footer = Ui.Res(new Border { Child = bar, Padding = new Thickness(24, 16) },
            Border.BackgroundProperty, "CardBackgroundSecondaryBrush");
        var sheet = new DockPanel();
        // The footer is docked first so it stays pinned at the bottom. The scroll viewer, as the
        // last child, fills the rest, and forms taller than 600 scroll instead of pushing the
        // buttons away.
        sheet.Children.Add(Ui.Dock(footer, Dock.Bottom));
        sheet.Children.Add(new ScrollViewer { Content = form, MaxHeight = 600 });
        // The returned task is what Show awaits; Cancel closes the sheet with false, and a
        // successful Save closes it with true.
        return owner.Dialogs.ShowOverAsync(sheet, width);
    }

    /// <summary>
    /// The star column gives the label and hint all spare width and wraps the hint, while the Auto
    /// column keeps the switch at its natural size on the right.
    /// </summary>
    internal static Control ToggleRow(string label, string hint, ToggleSwitch toggle) => Ui.Columns("*,Auto", 12,
        Ui.Stack(2, Ui.Text(label, "medium"), Ui.Wrapped(hint, "caption", "secondary")),
        Ui.Centered(toggle));
}
