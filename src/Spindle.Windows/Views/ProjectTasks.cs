/*
 * Shows a modal dialog listing one project's tasks, with a new-task entry for managers, and calls
 * done once the dialog closes. The local After wraps every API change: it awaits the change,
 * reloads owner.Catalog, reports any exception through owner.Notify, and then always calls Render.
 * Render rebuilds the header and rows from the project freshly looked up by id, so each row's
 * handlers capture the task values of the latest render.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>Shared task list for a project: manage within it (add, rename, mark done, delete).</summary>
internal static class ProjectTasks
{
    public static async Task Show(MainWindow owner, Guid projectId, Action done)
    {
        var list = Ui.Stack(spacing: 0);
        var header = new ContentControl();
        var api = owner.Api;

        // The project is looked up on every call rather than captured once, so Render sees the
        // catalog after each reload.
        ProjectResponse? CurrentProject() => owner.Catalog.Project(projectId);

        async Task After(Func<Task> change, string failure)
        {
            try
            {
                await change();
                await owner.ReloadCatalogAsync();
            }
            catch (Exception exception)
            {
                // An exception with an empty message falls back to the caller's failure text.
                owner.Notify(exception.Message.Length > 0 ? exception.Message : failure);
            }
            // This runs even after a failure, when the reload was skipped, so a checkbox the user
            // toggled is redrawn from the unchanged catalog.
            Render();
        }

        void Render()
        {
            list.Children.Clear();
            var project = CurrentProject();
            // If the project is gone from the catalog, the list stays empty and the header keeps
            // its previous content.
            if (project is null) return;
            header.Content = Ui.Columns("Auto,*,Auto", 10,
                Ui.Dot(project.Color, 12), Ui.Text(project.Name, "subtitle"),
                Ui.Centered(Ui.Text(Durations.ShortClock(project.TrackedSeconds) + " tracked", "secondary")));
            // Open tasks sort before done ones (false before true), then by name ignoring case.
            var tasks = project.Tasks.OrderBy(t => t.IsDone).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            if (tasks.Length == 0)
                list.Children.Add(Ui.Margin(Ui.Wrapped("No tasks yet. Tasks split a project's time, e.g. into design and development.", "secondary"), 0, 20, 0, 20));
            foreach (var task in tasks)
            {
                var check = Ui.Tip(new CheckBox { IsChecked = task.IsDone, IsEnabled = project.CanManage, MinWidth = 0 },
                    task.IsDone ? "Done" : "Mark done");
                // Any change of the box sends a full update that copies the name and estimate and
                // takes IsDone from the new check state. Non-managers can't toggle it because the
                // box is disabled.
                check.IsCheckedChanged += async (_, _) =>
                    await After(() => api.UpdateTaskAsync(owner.WorkspaceId, project.Id, task.Id,
                        new TaskRequest { Name = task.Name, EstimateSeconds = task.EstimateSeconds, IsDone = check.IsChecked == true }), "Couldn't change the task.");

                var name = Ui.Text(task.Name, task.IsDone ? "secondary" : "");
                if (task.IsDone) name.TextDecorations = Avalonia.Media.TextDecorations.Strikethrough;
                // A task with an estimate shows tracked time against that estimate; a task without
                // one shows only its tracked time.
                Control right = task.EstimateSeconds is { } estimate
                    ? ProjectsView.Estimate(task.TrackedSeconds, estimate)
                    : Ui.Centered(Ui.Text(Durations.HoursMinutes(task.TrackedSeconds), "secondary", "mono"));

                var row = new Border { Child = Ui.Columns("Auto,*,Auto", 8, check, Ui.Centered(name), right), Padding = new(4, 4) };
                // Non-managers get no context menu on the row.
                if (project.CanManage)
                {
                    var menu = new MenuFlyout();
                    var rename = new MenuItem { Header = "Rename…", Icon = Ui.Icon("IconEdit") };
                    rename.Click += async (_, _) =>
                    {
                        var renamed = await NameSheet.Ask(owner, "Rename task", "", "Save", task.Name);
                        if (renamed is not null)
                            await After(() => api.UpdateTaskAsync(owner.WorkspaceId, project.Id, task.Id,
                                new TaskRequest { Name = renamed, EstimateSeconds = task.EstimateSeconds, IsDone = task.IsDone }), "Couldn't change the task.");
                        await Task.Yield();
                    };
                    var done = new MenuItem { Header = task.IsDone ? "Mark not done" : "Mark done", Icon = Ui.Icon("IconCheckmark") };
                    done.Click += async (_, _) => await After(() => api.UpdateTaskAsync(owner.WorkspaceId, project.Id, task.Id,
                        new TaskRequest { Name = task.Name, EstimateSeconds = task.EstimateSeconds, IsDone = !task.IsDone }), "Couldn't change the task.");
                    var delete = new MenuItem { Header = "Delete", Icon = Ui.Icon("IconDelete") };
                    delete.Click += async (_, _) => await After(async () =>
                    {
                        await api.DeleteTaskAsync(owner.WorkspaceId, project.Id, task.Id);
                        // The success notice runs inside the change, so it appears only when the
                        // delete call returned without throwing.
                        owner.Notify("Task “" + task.Name + "” deleted", Shell.NoticeKind.Success);
                    }, "Couldn't delete the task.");
                    menu.Items.Add(rename);
                    menu.Items.Add(done);
                    menu.Items.Add(delete);
                    row.ContextFlyout = menu;
                }
                list.Children.Add(row);
            }
        }

        Render();

        var newTask = new TextBox { PlaceholderText = "New task" };
        Button add = Ui.Button("Add task", async () =>
        {
            // Blank or whitespace-only text adds nothing and sends no request.
            if (string.IsNullOrWhiteSpace(newTask.Text)) return;
            var name = newTask.Text.Trim();
            await After(async () =>
            {
                await api.CreateTaskAsync(owner.WorkspaceId, projectId, new TaskRequest { Name = name });
                // The box is cleared only after the create call succeeds, so a failed add keeps
                // the typed name.
                newTask.Text = "";
            }, "Couldn't add the task.");
        }, owner.Notify);
        newTask.KeyDown += (_, e) => { if (e.Key == Key.Enter) { add.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); e.Handled = true; } };
        var entry = Ui.Columns("*,Auto", 8, newTask, add);
        // This is evaluated once, when the dialog opens; a missing project hides the entry.
        entry.IsVisible = owner.Catalog.Project(projectId)?.CanManage ?? false;

        var doneButton = Ui.Button("Done", () => owner.Dialogs.Close(true), "primary");
        doneButton.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        var panel = Ui.Stack(14, header, new ScrollViewer { Content = list, MaxHeight = 300 }, entry, doneButton);
        panel.Margin = new(24);
        await owner.Dialogs.ShowAsync(panel, 520);
        // This runs only after the awaited dialog has completed.
        done();
    }
}
