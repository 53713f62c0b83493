/*
 * Shows the reports screen. It keeps the period, filter, grouping, rounding, sort and page state
 * and turns it into summary, detailed or weekly report requests. Every change goes through
 * Changed, which rebuilds the header controls and restarts a debounce timer. When the timer ticks,
 * RunAsync sends the request for the current Kind and tags it with a generation number, so only
 * the newest response is drawn into the content panel. Exports reuse the same request builders,
 * then write the downloaded bytes to a file the user picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views.Shell;

namespace Spindle.Windows.Views;

public sealed partial class ReportsView : UserControl, ILoadable
{
    /// <summary>
    /// Guid.Empty is the id of the "No project", "No client" and "No tag" rows. Ids keeps it by
    /// default, so it is sent to the API alongside real ids.
    /// </summary>
    private static readonly Guid None = Guid.Empty;

    /// <summary>
    /// Supplies the API client, workspace id, clock, week start, catalog, admin flag and
    /// notifications used throughout.
    /// </summary>
    private readonly MainWindow owner;
    private readonly Segmented tabs;
    /// <summary>
    /// Set by SwitchKind from a tab index. It picks which request RunAsync and ExportAsync build,
    /// and it changes how Range resolves.
    /// </summary>
    internal ReportKind Kind { get; private set; }

    private readonly Button period;
    internal ReportPeriod Period { get; private set; }
    /// <summary>
    /// Only read when Period is Custom; Choose resets it to null.
    /// </summary>
    internal DayRange? Custom { get; private set; }

    /// <summary>
    /// Holds both user ids and group ids; UserIds and GroupIds split them by looking each id up in
    /// groups.
    /// </summary>
    internal HashSet<Guid> Members { get; } = [];
    internal HashSet<Guid> Projects { get; } = [];
    internal HashSet<Guid> Clients { get; } = [];
    internal HashSet<Guid> Tags { get; } = [];
    /// <summary>
    /// Null means billable and non-billable entries alike.
    /// </summary>
    internal bool? Billable { get; set; }

    internal RoundingMode Rounding { get; private set; } = RoundingMode.None;
    /// <summary>
    /// Kept while Rounding is None, so switching rounding back on restores the last amount.
    /// </summary>
    internal int RoundingMinutes { get; private set; } = 15;

    internal ReportGrouping GroupBy { get; private set; } = ReportGrouping.Project;
    /// <summary>
    /// Null means no second level. ShowSummary clears it when the primary grouping is set to the
    /// same value.
    /// </summary>
    internal ReportGrouping? SubGroupBy { get; private set; } = ReportGrouping.Client;
    internal ReportGrouping WeeklyGroupBy { get; private set; } = ReportGrouping.Project;

    internal ReportSort Sort { get; private set; } = ReportSort.Date;
    internal bool Descending { get; private set; } = true;
    /// <summary>
    /// Starts at 1. Filter, period, kind and sort changes reset it to 1, and Changed lifts anything
    /// below 1 back to 1.
    /// </summary>
    internal int Page { get; private set; } = 1;

    private readonly WrapPanel filters;
    private readonly StackPanel content;
    /// <summary>
    /// One shared text box that RenderHeader moves into each freshly rebuilt filter bar.
    /// </summary>
    private readonly TextBox description;

    /// <summary>
    /// Restarted by every Changed call; its tick handler, DebounceElapsed, starts the load.
    /// </summary>
    private readonly DispatcherTimer debounce;

    private MemberResponse[] members = [];
    /// <summary>
    /// Bumped by each RunAsync so that late responses from earlier runs can be recognised and
    /// dropped.
    /// </summary>
    private int generation;

    internal DayRange Range
    {
        get
        {
            // The day comes from the owner's clock, so it follows the same notion of today as the
            // rest of the window.
            var today = owner.Time.Today();
            var range = DayRange.Resolve(Period, Custom, today, owner.WeekStart);
            // Weekly is always one week. A custom range shows the week it starts in; otherwise the week of its end, no later than today.
            if (Kind == ReportKind.Weekly)
                return Period == ReportPeriod.Custom
                    ? DayRange.Week(range.From, owner.WeekStart)
                    : DayRange.Week(range.To < today ? range.To : today, owner.WeekStart);
            // For example, Weekly with LastWeek resolves to a week that ended before today, so its
            // own end is used; ThisWeek may end after today, so today picks the week.
            return range;
        }
    }

    /// <summary>
    /// Rounding and period don't count as filters. A description of only spaces doesn't count
    /// either, because it is trimmed first.
    /// </summary>
    private bool Filtered =>
        Members.Count + Projects.Count + Clients.Count + Tags.Count > 0 ||
        Billable.HasValue || (description.Text ?? "").Trim().Length > 0;

    /// <summary>
    /// Only filled for admins by LoadAsync; stays empty otherwise, so every Members id then counts
    /// as a user id.
    /// </summary>
    private GroupResponse[] groups = [];

    public async Task LoadAsync()
    {
        // The member and group lists only feed the member filter, which RenderHeader shows to
        // admins alone.
        if (owner.IsAdmin && owner.Api is { } api)
        {
            try
            {
                // Both requests are started before either is awaited, so they run at the same
                // time.
                var membersTask = api.GetAsync<MemberResponse[]>($"/api/workspaces/{owner.WorkspaceId}/members");
                var groupTask = api.GetAsync<GroupResponse[]>($"/api/workspaces/{owner.WorkspaceId}/groups");
                // If the group request fails, members has already been assigned while groups keeps
                // its old value.
                members = await membersTask; groups = await groupTask;
            }
            catch (Exception) { /* The report still works without the lists. */ }
        }

        // Built before the first run so the period label and filters show while the report loads.
        RenderHeader();
        // Called directly rather than through the debounce, so the first load starts at once.
        await RunAsync();
    }

    // A filter, setting or page changed: show the choices, then load after a beat so that typing in the description doesn't fire a request per letter.
    internal void Changed()
    {
        // PreviousPage can leave Page at 0; this lifts it back to 1.
        Page = Page < 1 ? 1 : Page;
        RenderHeader();
        // Stopping before starting restarts the interval, so a burst of changes ends in a single
        // load once they pause.
        debounce.Stop();
        debounce.Start();
    }

    // Steps a period back or forward, as a custom range.
    private void Shift(int direction)
    {
        // Starts from the resolved Range, weekly narrowing included, and stores the shifted result
        // as a Custom range that later resolutions use as given.
        var current = Range;
        Custom = current.Shifted(direction);
        Period = ReportPeriod.Custom;
        Page = 1;
        Changed();
    }

    // The controls above the totals: period, the filters, billable, description and rounding.
    private void RenderHeader()
    {
        static Control Gap(Control control) => Ui.Margin(control, 0, 0, 4, 4);

        // The button face and its spoken name both show the resolved range, so they track weekly
        // narrowing and custom ranges.
        period.Content = Ui.Labeled("IconCalendarLtr", Range.Text());
        Ui.Spoken(period, "Period: " + Range.Text());

        // The bar is rebuilt from scratch on every change, so counts, highlights and the Clear
        // button always reflect the current sets.
        filters.Children.Clear();
        if (owner.IsAdmin)
            filters.Children.Add(Gap(FilterButton("Member", Members.Count, MemberRows)));
        // Each button gets its row builder, which is called again for every search term typed in
        // its menu.
        filters.Children.Add(Gap(FilterButton("Project", Projects.Count, ProjectRows)));
        filters.Children.Add(Gap(FilterButton("Client", Clients.Count, ClientRows)));
        filters.Children.Add(Gap(FilterButton("Tag", Tags.Count, TagRows)));
        filters.Children.Add(Gap(BillableButton()));

        // The description sits in the filter bar, but a control can only have one parent: move it when rerendering.
        if (description.Parent is Panel previous) previous.Children.Remove(description);
        filters.Children.Add(Gap(description.Centered()));

        // The clear button only appears while a filter is set. It leaves period, rounding and
        // grouping alone.
        if (Filtered)
            filters.Children.Add(Gap(Ui.Button("Clear filters", () =>
            {
                // Setting the text empties the shared description box, so Description then yields
                // null.
                Members.Clear(); Projects.Clear(); Clients.Clear(); Tags.Clear(); Billable = null; description.Text = "";
                Changed();
            }, "link").Centered()));

        // Rounding sits in the bar but is not counted by Filtered.
        filters.Children.Add(Gap(RoundingButton()));
    }

    // A button for one kind of filter, with how many of it are picked. The menu lists them, with a box to find some.
    private Button FilterButton(string label, int count, Func<string, IReadOnlyList<PickerRow>> rows)
    {
        // The label takes the brand style and a count badge once at least one item is picked.
        var face = Ui.Row(6, Ui.Text(label, count > 0 ? "brand" : "", "medium").Centered());
        if (count > 0) face.Children.Add(new Border { Child = Ui.Text(count.ToString(), "caption", "strong", "onBrand") }.Classed("badge"));
        face.Children.Add(Ui.Icon("IconChevronDown", "secondary", "small").Centered());

        // Named "Filter" plus the label, for example "FilterProject".
        var button = Ui.Named(Ui.Spoken(new Button { Content = face }.Classed("field"), label), "Filter" + label);
        button.Click += (_, _) =>
        {
            // The picker asks for rows again whenever the search term changes, so ticks and
            // matches stay current.
            var list = new PickerList("Search", term => rows(term), _ => "Nothing matches.", 300, 340);
            // Posted: a tick rebuilds the bar, which closes this flyout from inside that rebuild.
            PickerList.Show(button, list).Closed += (_, _) => Dispatcher.UIThread.Post(RenderHeader);
        };
        return button;
    }

    // One row of a checkable list: ticked or not, optionally with a second line of detail.
    private PickerRow Check(HashSet<Guid> set, Guid id, string label, string? detail = null, string? color = null)
    {
        // The tick box is drawn by hand: a filled accent square with a checkmark when picked, an
        // outlined square when not.
        var tick = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center };
        if (set.Contains(id))
        {
            tick.Res(Border.BackgroundProperty, "AccentBrush");
            tick.Child = Ui.Res(Ui.Icon("IconCheckmark", "small"), Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "OnCriticalBrush");
        }
        else { tick.BorderThickness = new Thickness(1.2); tick.Res(Border.BorderBrushProperty, "ControlStrongStrokeBrush"); }

        var line = Ui.Columns("Auto,Auto,*,Auto", 8,
            tick, color is null ? null : Ui.Dot(color, 8), Ui.Text(label).Centered(),
            detail is null ? null : Ui.Text(detail, "caption", "secondary").Centered());

        // The row key is the id as text. Its action toggles the id in the given set.
        return new PickerRow(id.ToString(), line, false, () =>
        {
            // Remove returns false when the id was absent, and then it is added, so one call flips
            // the state.
            if (!set.Remove(id)) set.Add(id);
            Page = 1;
            Changed();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// An empty term matches everything. Null words are skipped, and the comparison ignores case
    /// under the current culture, so "acme" matches "ACME Ltd".
    /// </summary>
    private static bool Matches(string term, params string?[] words) =>
        term.Length == 0 || words.Any(w => w?.Contains(term, StringComparison.CurrentCultureIgnoreCase) == true);

    private IReadOnlyList<PickerRow> MemberRows(string term)
    {
        List<PickerRow> rows = [];
        // Groups are listed first. Ticking one puts the group id into Members, where GroupIds
        // later finds it.
        var matchingGroups = groups.Where(g => Matches(term, g.Name)).ToArray();
        if (matchingGroups.Length > 0)
        {
            rows.Add(PickerRow.Header("groups", "Groups"));
            // The detail counts the group's members, for example "1 member" or "4 members".
            rows.AddRange(matchingGroups.Select(g => Check(Members, g.Id, g.Name, g.MemberIds.Length == 1 ? "1 member" : $"{g.MemberIds.Length} members")));
        }

        // Members match on full name or email and are listed by name.
        var matching = members.Where(m => Matches(term, m.FullName, m.Email)).OrderBy(m => m.FullName).ToArray();
        if (matching.Length > 0)
        {
            rows.Add(PickerRow.Header("members", "Members"));
            rows.AddRange(matching.Select(m => Check(Members, m.UserId, m.FullName)));
        }
        return rows;
    }

    private IReadOnlyList<PickerRow> ProjectRows(string term)
    {
        List<PickerRow> rows = [];
        // The "No project" row appears only when the term matches that text itself.
        if (Matches(term, "No project")) rows.Add(Check(Projects, None, "No project"));

        foreach (var group in owner.Catalog.ProjectGroups())
        {
            // Matching the client's name keeps all of that client's projects under its header.
            var matching = group.Projects.Where(p => Matches(term, p.Name, group.Client?.Name)).ToArray();
            if (matching.Length == 0) continue;
            // A group without a client gets the key "client:" and the heading "No client".
            rows.Add(PickerRow.Header("client:" + group.Client?.Id, group.Client?.Name ?? "No client"));
            rows.AddRange(matching.Select(p => Check(Projects, p.Id, p.Name, color: p.Color)));
        }

        // Archived projects are taken from the whole catalog and listed in their own section,
        // sorted by name.
        var archived = owner.Catalog.Projects.Where(p => p.ArchivedAt is not null && Matches(term, p.Name)).OrderBy(p => p.Name).ToArray();
        if (archived.Length > 0)
        {
            rows.Add(PickerRow.Header("archived", "Archived"));
            rows.AddRange(archived.Select(p => Check(Projects, p.Id, p.Name, "archived", p.Color)));
        }
        return rows;
    }

    private IReadOnlyList<PickerRow> ClientRows(string term)
    {
        List<PickerRow> rows = [];
        if (Matches(term, "No client")) rows.Add(Check(Clients, None, "No client"));
        var matching = owner.Catalog.Clients.Where(c => Matches(term, c.Name)).OrderBy(c => c.Name).ToArray();
        // Archived clients stay in the one list and are marked with a detail line.
        if (matching.Length > 0) { rows.Add(PickerRow.Header("clients", "Clients")); rows.AddRange(matching.Select(c => Check(Clients, c.Id, c.Name, c.ArchivedAt is null ? null : "archived"))); }
        return rows;
    }

    private IReadOnlyList<PickerRow> TagRows(string term)
    {
        List<PickerRow> rows = [];
        if (Matches(term, "No tag")) rows.Add(Check(Tags, None, "No tag"));
        // Tags keep the catalog's sorted order rather than being sorted again here.
        var matching = owner.Catalog.SortedTags.Where(t => Matches(term, t.Name)).ToArray();
        if (matching.Length > 0) { rows.Add(PickerRow.Header("tags", "Tags")); rows.AddRange(matching.Select(t => Check(Tags, t.Id, t.Name))); }
        return rows;
    }

    private Button BillableButton()
    {
        // Null still reads "Billable", but only a set value gets the brand style, which tells the
        // two apart.
        var label = Billable is false ? "Non-billable" : "Billable";
        var face = Ui.Row(6,
            Ui.Text(label, Billable.HasValue ? "brand" : "", "medium").Centered(),
            Ui.Icon("IconChevronDown", "secondary", "small").Centered());
        var menu = new MenuFlyout();
        // The tuple array is typed with bool? so that the first choice can carry null.
        foreach (var (name, value) in new (string, bool?)[] { ("Billable and non-billable", null), ("Billable", true), ("Non-billable", false) })
        {
            // Nullable equality puts the checkmark on the first choice when Billable is null.
            var choice = new MenuItem { Header = name, Icon = Billable == value ? Ui.Icon("IconCheckmark") : null };
            choice.Click += (_, _) => { Billable = value; Page = 1; Changed(); };
            menu.Items.Add(choice);
        }
        return Ui.Named(Ui.Spoken(new Button { Content = face, Flyout = menu }.Classed("field"), "Billable"), "FilterBillable");
    }

    private Button RoundingButton()
    {
        // For example, Nearest with 15 gives "Round to nearest 15 min", and Up with 60 gives
        // "Round up hour".
        var label = (Rounding switch { RoundingMode.None => "No rounding", RoundingMode.Up => "Round up", RoundingMode.Down => "Round down", _ => "Round to nearest" })
            + (Rounding == RoundingMode.None ? "" : RoundingMinutes == 60 ? " hour" : $" {RoundingMinutes} min");

        var menu = new MenuFlyout();
        foreach (var (name, value) in new[] { ("No rounding", RoundingMode.None), ("Round up", RoundingMode.Up), ("Round to nearest", RoundingMode.Nearest), ("Round down", RoundingMode.Down) })
        {
            var choice = new MenuItem { Header = name, Icon = Rounding == value ? Ui.Icon("IconCheckmark") : null };
            // Unlike the filters, a rounding change keeps the current page.
            choice.Click += (_, _) => { Rounding = value; Changed(); };
            menu.Items.Add(choice);
        }
        menu.Items.Add(new Separator());
        // The amounts stay listed but greyed out while rounding is off.
        var amounts = new MenuItem { Header = "To", IsEnabled = Rounding != RoundingMode.None };
        foreach (var minutes in new[] { 1, 5, 6, 10, 12, 15, 30, 60 })
        {
            var choice = new MenuItem { Header = minutes == 60 ? "1 hour" : $"{minutes} minutes", Icon = RoundingMinutes == minutes ? Ui.Icon("IconCheckmark") : null };
            choice.Click += (_, _) => { RoundingMinutes = minutes; Changed(); };
            amounts.Items.Add(choice);
        }
        menu.Items.Add(amounts);

        var face = Ui.Row(6,
            Ui.Icon("IconArrowSync", "secondary", "small").Centered(),
            Ui.Text(label, Rounding == RoundingMode.None ? "" : "brand").Centered());
        return Ui.Spoken(new Button { Content = face, Flyout = menu }.Classed("field").Tip("Rounds each entry's duration in the report; the entries themselves stay as they are."), "Rounding");
    }

    // The period menu: the common ones, then a custom range.
    private MenuFlyout PeriodMenu()
    {
        var menu = new MenuFlyout();
        // The weekly report spans exactly one week, so it only offers the two week periods.
        var choices = Kind == ReportKind.Weekly
            ? new[] { ReportPeriod.ThisWeek, ReportPeriod.LastWeek }
            : new[] { ReportPeriod.Today, ReportPeriod.Yesterday, ReportPeriod.ThisWeek, ReportPeriod.LastWeek,
                      ReportPeriod.ThisMonth, ReportPeriod.LastMonth, ReportPeriod.ThisYear, ReportPeriod.LastYear };
        foreach (var choice in choices)
        {
            // With a custom range none of these items is ticked.
            var item = new MenuItem { Header = DayRange.Label(choice), Icon = Period == choice ? Ui.Icon("IconCheckmark") : null };
            item.Click += (_, _) => Choose(choice);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var custom = new MenuItem { Header = Kind == ReportKind.Weekly ? "Choose a week…" : "Custom range…" };
        // Posted, so it opens once this menu has closed, in its own flyout rather than inside this one.
        custom.Click += (_, _) => Dispatcher.UIThread.Post(() => CustomRange().ShowAt(period));
        menu.Items.Add(custom);
        return menu;
    }

    /// <summary>
    /// Clearing Custom makes Range resolve from the chosen period alone.
    /// </summary>
    internal void Choose(ReportPeriod choice)
    {
        Period = choice;
        Custom = null;
        Page = 1;
        Changed();
    }

    // Two dates that pick an exact range; an end before the start is moved up to it.
    private Flyout CustomRange()
    {
        // Both calendars open on the currently resolved range, so they start from what is on
        // screen.
        var range = Range;
        var from = new Calendar
        {
            SelectionMode = CalendarSelectionMode.SingleDate,
            SelectedDate = range.From.ToDateTime(TimeOnly.MinValue),
            DisplayDate = range.From.ToDateTime(TimeOnly.MinValue)
        };
        var to = new Calendar
        {
            SelectionMode = CalendarSelectionMode.SingleDate,
            SelectedDate = range.To.ToDateTime(TimeOnly.MinValue),
            DisplayDate = range.To.ToDateTime(TimeOnly.MinValue)
        };
        var flyout = new Flyout();
        var apply = Ui.Button("Show", () =>
        {
            // With no date selected, the system date is used rather than the owner's clock.
            var start = DateOnly.FromDateTime(from.SelectedDate ?? DateTime.Today);
            // Weekly is exactly one week: just the start of it.
            var end = Kind == ReportKind.Weekly ? start : DateOnly.FromDateTime(to.SelectedDate ?? DateTime.Today);
            // For example, From the 10th and To the 5th becomes the 10th to the 10th.
            if (end < start) end = start;
            Custom = new DayRange(start, end);
            Period = ReportPeriod.Custom;
            Page = 1;
            // The flyout is hidden before Changed rebuilds the header around its anchor.
            flyout.Hide();
            Changed();
        }, "primary");
        apply.HorizontalAlignment = HorizontalAlignment.Right;
        Control dates = Kind == ReportKind.Weekly
            ? Ui.Stack(6, Ui.Text("Week of", "medium"), from)
            : Ui.Row(12, Ui.Stack(6, Ui.Text("From", "medium"), from), Ui.Stack(6, Ui.Text("To", "medium"), to));
        flyout.Content = Ui.Stack(12, dates, apply);
        return flyout;
    }

    // Exports whatever is showing, in whichever of the three formats was picked.
    private MenuFlyout ExportMenu()
    {
        var menu = new MenuFlyout();
        foreach (var (label, format) in new[] { ("CSV", "csv"), ("Excel", "xlsx"), ("PDF", "pdf") })
        {
            var item = new MenuItem { Header = label };
            // Any failure, including the missing file-saving support reported by ExportAsync, ends
            // up as a notice; an empty message is replaced with a general one.
            item.Click += async (_, _) =>
            {
                try { await ExportAsync(format); }
                catch (Exception failure) { owner.Notify(failure.Message.Length > 0 ? failure.Message : "Couldn't export the report."); }
            };
            menu.Items.Add(item);
        }
        return menu;
    }

    // The filters as the API takes them: the groups apart from the members.
    private Guid[] Ids(HashSet<Guid> set, bool keepNone = true) => set.Where(id => keepNone || id != None).ToArray();
    /// <summary>
    /// An id counts as a user unless it equals some group's id. GroupIds takes the rest, so each
    /// picked id lands in exactly one array.
    /// </summary>
    private Guid[] UserIds => Members.Where(id => !groups.Any(g => g.Id == id)).ToArray();
    private Guid[] GroupIds => Members.Where(id => groups.Any(g => g.Id == id)).ToArray();

    /// <summary>
    /// Trimmed and turned into null when empty, so no description filter is sent for blank input.
    /// </summary>
    private string? Description { get { var value = (description.Text ?? "").Trim(); return value.Length > 0 ? value : null; } }

    /// <summary>
    /// All three builders share the same filter and rounding fields; each reading of Range resolves
    /// it afresh against today.
    /// </summary>
    internal SummaryReportRequest SummaryRequest() => new()
    {
        From = Range.From, To = Range.To,
        UserIds = UserIds, GroupIds = GroupIds, ProjectIds = Ids(Projects), ClientIds = Ids(Clients), TagIds = Ids(Tags),
        Billable = Billable, Description = Description,
        Rounding = Rounding, RoundingMinutes = RoundingMinutes,
        GroupBy = GroupBy, SubGroupBy = SubGroupBy
    };

    /// <summary>
    /// Pages are a fixed 50 rows; Sort, Descending and Page only matter to this request.
    /// </summary>
    internal DetailedReportRequest DetailedRequest() => new()
    {
        From = Range.From, To = Range.To,
        UserIds = UserIds, GroupIds = GroupIds, ProjectIds = Ids(Projects), ClientIds = Ids(Clients), TagIds = Ids(Tags),
        Billable = Billable, Description = Description,
        Rounding = Rounding, RoundingMinutes = RoundingMinutes,
        Sort = Sort, Descending = Descending, Page = Page, PageSize = 50
    };

    /// <summary>
    /// Weekly grouping is kept apart from GroupBy, so the two reports remember their own choices.
    /// </summary>
    internal WeeklyReportRequest WeeklyRequest() => new()
    {
        From = Range.From, To = Range.To,
        UserIds = UserIds, GroupIds = GroupIds, ProjectIds = Ids(Projects), ClientIds = Ids(Clients), TagIds = Ids(Tags),
        Billable = Billable, Description = Description,
        Rounding = Rounding, RoundingMinutes = RoundingMinutes,
        GroupBy = WeeklyGroupBy
    };

    internal async Task RunAsync()
    {
        // Without an API client nothing loads and the content is left as it is.
        if (owner.Api is not { } api) return;
        // For example, run A takes ticket 3 and run B ticket 4. When A returns, generation is 4,
        // so A's result is dropped.
        var ticket = ++generation;
        // Dimmed while loading; only the newest run puts it back, in the finally block.
        content.Opacity = 0.6;
        try
        {
            switch (Kind)
            {
                case ReportKind.Summary:
                    var summary = await api.GetSummaryReportAsync(owner.WorkspaceId, SummaryRequest());
                    if (ticket == generation) ShowSummary(summary);
                    break;
                case ReportKind.Detailed:
                    var detailed = await api.GetDetailedReportAsync(owner.WorkspaceId, DetailedRequest());
                    if (ticket == generation) ShowDetailed(detailed);
                    break;
                default:
                    var weekly = await api.GetWeeklyReportAsync(owner.WorkspaceId, WeeklyRequest());
                    if (ticket == generation) ShowWeekly(weekly);
                    break;
            }
        }
        catch (Exception failure)
        {
            // A failure from a superseded run is ignored so it can't replace a newer result.
            if (ticket != generation) return;
            content.Children.Clear();
            var retry = Ui.Button("Try again", RunAsync, owner.Notify);
            var alert = Ui.Stack(8, Ui.Icon("IconWarningFilled", "secondary", "large"), Ui.Text("Couldn't load the report", "bodyLarge"), Ui.Wrapped(failure.Message, "secondary"), retry);
            foreach (var child in alert.Children) child.HorizontalAlignment = HorizontalAlignment.Center;
            alert.Margin = new Thickness(0, 60, 0, 60);
            content.Children.Add(alert);
        }
        finally
        {
            if (ticket == generation) content.Opacity = 1;
        }
    }

    private async Task ExportAsync(string format)
    {
        if (owner.Api is not { } api) return;
        // Throwing here lets ExportMenu show the message as a notice.
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null || !storage.CanSave) throw new InvalidOperationException("Saving files isn't available here.");

        // The file is fetched before the picker opens, so the picker can suggest the server's file
        // name.
        ExportFile export = Kind switch
        {
            ReportKind.Summary => await api.ExportSummaryReportAsync(owner.WorkspaceId, SummaryRequest(), format),
            ReportKind.Detailed => await api.ExportDetailedReportAsync(owner.WorkspaceId, DetailedRequest(), format),
            _ => await api.ExportWeeklyReportAsync(owner.WorkspaceId, WeeklyRequest(), format)
        };
        var file = await storage.SaveFilePickerAsync(new()
        {
            Title = "Export report",
            SuggestedFileName = export.FileName,
            DefaultExtension = format,
            FileTypeChoices = [new Avalonia.Platform.Storage.FilePickerFileType(format.ToUpperInvariant()) { Patterns = ["*." + format] }]
        });
        // Cancelling the picker discards the download and writes nothing.
        if (file is null) return;

        await using var stream = await file.OpenWriteAsync();
        // Truncates an existing file so a shorter export leaves no old bytes at its end.
        stream.SetLength(0);
        await stream.WriteAsync(export.Content);
        owner.Notify("Report exported", NoticeKind.Success);
    }

    /// <summary>
    /// Formatting follows the owner's time settings.
    /// </summary>
    private string Duration(long seconds) => owner.Time.Duration(seconds);

    // The numbers at the top: what was tracked, what of it is billable, and, where rates were worked out, what it earns and what it costs.
    private Control Totals(ReportTotals totals, string currency)
    {
        // Each value is named "Total" plus its label, for example "TotalBilled".
        static Control Tile(string label, string value, string note) =>
            Ui.Card(Ui.Stack(2, Ui.Text(label, "secondary"), Ui.Named(Ui.Text(value, "subtitle", "mono"), "Total" + label), Ui.Wrapped(note, "caption", "secondary")));

        List<Control> tiles = [Tile("Total", Duration(totals.Seconds), totals.EntryCount == 1 ? "1 entry" : $"{totals.EntryCount} entries")];
        // The Billed tile replaces Billable only when billed time is reported and differs from
        // billable time. For example, 45000 billed of 36000 tracked gives "1.25× the time
        // tracked".
        if (totals.BilledSeconds is { } billed && billed != totals.BillableSeconds)
        {
            var ratio = totals.Seconds > 0 ? $"{(double)billed / totals.Seconds:0.00}× the time tracked · " : "";
            // Negative billed time is shown as a minus sign before the duration of its absolute
            // value.
            tiles.Add(Tile("Billed", $"{(billed < 0 ? "−" : "")}{Duration(Math.Abs(billed))}", ratio + Duration(totals.BillableSeconds) + " billable tracked"));
        }
        else tiles.Add(Tile("Billable", Duration(totals.BillableSeconds), ReportFormat.Percent(totals.BillableSeconds, totals.Seconds) + " of the total"));

        if (totals.Amount is { } amount)
        {
            // For example, an amount of 500 over 7200 seconds is 2 hours, giving 250/h.
            tiles.Add(Tile("Amount", ReportFormat.Money(amount, currency), totals.Seconds > 0
                ? ReportFormat.Money(amount / (decimal)(totals.Seconds / 3600.0), currency) + "/h per hour tracked"
                : "Billed time at its rates"));
        }
        // Profit needs a positive labor cost and an amount. The margin is (earned − cost) as a
        // share of earned.
        if (totals.LaborCost is { } cost && cost > 0 && totals.Amount is { } earned)
            tiles.Add(Tile("Profit", ReportFormat.Money(earned - cost, currency),
                ReportFormat.Money(cost, currency) + " labor cost · " + ReportFormat.Percent((double)(earned - cost), (double)earned) + " margin"));

        // Total and one of Billed or Billable are always present, and Amount and Profit may be
        // added, so the single row has 2 to 4 columns.
        var row = new UniformGrid { Columns = tiles.Count, Rows = 1 };
        foreach (var tile in tiles) row.Children.Add(Ui.Margin(tile, 0, 0, 12, 0));
        return row;
    }

    /// <summary>
    /// For example, "No time tracked in this period" becomes "… with these filters." once any
    /// filter is set.
    /// </summary>
    private string EmptyText(string start) => start + (Filtered ? " with these filters." : ".");

    // Shown where a list turns out empty.
    private static Control Empty(string text) => new Border { Child = Ui.Text(text, "secondary"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40) };

    // A card with a heading, an optional accessory beside it, and a body below.
    private static Control CardWith(string title, Control? accessory, Control body) =>
        Ui.Card(Ui.Stack(14, Ui.Columns("*,Auto", 12, Ui.Text(title, "bodyLarge").Centered(), accessory), body));

    private void ShowSummary(SummaryReport report)
    {
        content.Children.Clear();
        content.Children.Add(Totals(report.Totals, report.Currency));
        // The title comes from the resolution's enum name in lower case, such as "Time by day".
        content.Children.Add(CardWith("Time by " + report.Resolution.ToString().ToLowerInvariant(), null, new TimeChart(report.Buckets, report.Resolution)));

        // Grouping by the same thing twice would leave one group holding everything, so repicking one clears the other.
        var primary = Choice(Enum.GetValues<ReportGrouping>(), GroupBy, value =>
        {
            GroupBy = value;
            if (SubGroupBy == value) SubGroupBy = null;
            Changed();
        }, Grouping);
        // "Nothing" comes first as null, followed by every grouping except the primary one.
        var sub = new List<ReportGrouping?> { null };
        sub.AddRange(Enum.GetValues<ReportGrouping>().Where(g => g != GroupBy).Cast<ReportGrouping?>());
        var secondary = Choice(sub.ToArray(), SubGroupBy, value => { SubGroupBy = value; Changed(); }, g => g is { } value ? Grouping(value) : "Nothing");
        var toggles = Ui.Row(8, Ui.Text("Group by", "secondary").Centered(), primary, Ui.Text("then", "secondary").Centered(), secondary);

        Control breakdown;
        if (report.Groups.Length == 0)
            breakdown = Empty(EmptyText("No time tracked in this period"));
        else
        {
            // The colours are worked out once and shared by the donut and the table, so each slice
            // matches its row.
            var colors = report.Groups.Select((g, i) => ReportFormat.Color(g.Key, g.Color, i)).ToArray();
            var donut = new Donut(report.Groups.Select((g, i) => ((double)g.Seconds, colors[i])).ToArray(), Durations.HoursMinutes(report.Totals.Seconds));
            breakdown = Ui.Columns("Auto,*", 28, Ui.Centered(donut), GroupTable(report, colors));
        }

        content.Children.Add(CardWith("Breakdown", toggles, breakdown));
    }

    // Flush right and centred vertically, so that a table reads as columns.
    private static Control Right(TextBlock text)
    {
        text.HorizontalAlignment = HorizontalAlignment.Right;
        text.VerticalAlignment = VerticalAlignment.Center;
        return text;
    }

    // A bar and what it is of the whole.
    private Control Share(long seconds, long total, double opacity)
    {
        // For example, 1800 of 7200 seconds gives 0.25. A total of 0 gives 0, and the clamp keeps
        // overshoots within 0 to 1.
        var fraction = total > 0 ? Math.Clamp((double)seconds / total, 0, 1) : 0;
        Grid bar = new() { Height = 6, VerticalAlignment = VerticalAlignment.Center };
        // The 0.0001 floor keeps both star weights positive when the fraction is 0 or 1.
        bar.ColumnDefinitions.Add(new ColumnDefinition(Math.Max(fraction, 0.0001), GridUnitType.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(Math.Max(1 - fraction, 0.0001), GridUnitType.Star));
        // Added without a column index, so it fills the first column, the fraction's share.
        Border filled = new() { CornerRadius = new CornerRadius(3) };
        filled.Res(Border.BackgroundProperty, "TextPrimaryBrush");
        filled.Opacity = opacity;
        bar.Children.Add(filled);

        var label = Ui.Text(ReportFormat.Percent(seconds, total), "caption", "secondary", "mono");
        label.Width = 40; label.TextAlignment = TextAlignment.Right;
        return Ui.Margin(Ui.Columns("*,Auto", 6, bar, label), 12, 0, 0, 0);
    }

    /// <summary>
    /// The User grouping is shown as "Member"; the others use their enum names.
    /// </summary>
    private static string Grouping(ReportGrouping grouping) => grouping == ReportGrouping.User ? "Member" : grouping.ToString();

    // A drop-down of the given values that reports a pick other than the current one.
    private static ComboBox Choice<T>(T[] values, T selected, Action<T> changed, Func<T, string> label)
    {
        // A selected value that is not among the values shows the first item instead.
        var box = new ComboBox
        {
            ItemsSource = values.Select(label).ToArray(),
            SelectedIndex = Math.Max(0, Array.IndexOf(values, selected)),
            MinWidth = 120
        };
        // The handler is attached after SelectedIndex is set, so the initial selection doesn't
        // report a change.
        box.SelectionChanged += (_, _) =>
        {
            // A cleared selection (-1) or a re-pick of the current value is ignored.
            if (box.SelectedIndex >= 0 && !Equals(values[box.SelectedIndex], selected))
                changed(values[box.SelectedIndex]);
        };
        return box;
    }

    private readonly HashSet<string> expanded = [];

    /// <summary>
    /// The index is cast straight to ReportKind, so the tab order must follow the enum's order.
    /// </summary>
    private void SwitchKind(int index)
    {
        Kind = (ReportKind)index;
        Page = 1;
        Changed();
    }

    private void OpenPeriodMenu(object? sender, RoutedEventArgs e) => PeriodMenu().ShowAt(period);

    private void PreviousPeriod() => Shift(-1);

    private void NextPeriod() => Shift(1);

    /// <summary>
    /// Stopped first so one pause in changes gives exactly one load.
    /// </summary>
    private async void DebounceElapsed(object? sender, EventArgs e)
    {
        debounce.Stop();
        await RunAsync();
    }

    // A header cell that toggles the sort, marked with the direction when it is the sorted column.
    private Control SortHeader(string label, ReportSort? sort, bool right = false)
    {
        // Columns without a sort key get a plain, unclickable header.
        if (sort is not { } key) return right ? Right(Ui.Text(label, "caption", "medium", "secondary")) : Ui.Text(label, "caption", "medium", "secondary");

        var active = Sort == key;
        var face = Ui.Row(4, Ui.Text(label, "caption", "medium", active ? "" : "secondary"),
            active ? Ui.Icon("IconChevronDown", "small").Classed("secondary") : null);
        // The chevron points down for descending and is rotated to point up for ascending.
        if (active && !Descending) face.Children[^1].RenderTransform = new Avalonia.Media.RotateTransform(180);

        var button = Ui.Button(face, () =>
        {
            if (Sort == key) Descending = !Descending;
            else { Sort = key; Descending = key is ReportSort.Date or ReportSort.Earned; }
            Page = 1;
            Changed();
        }, "subtle");
        button.Padding = new Thickness(4, 2); button.MinHeight = 0;
        button.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        return button;
    }

    private void PreviousPage()
    {
        // May reach 0; Changed lifts it back to 1.
        Page--;
        Changed();
    }

    private void NextPage()
    {
        // No upper bound is checked here.
        Page++;
        Changed();
    }
}
