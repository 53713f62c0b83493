/*
 * Builds the review panel for agent proposals waiting in the owner's ProposalInbox: pending
 * proposals grouped by day, each day with a timeline strip and one card per proposal, then a list
 * of what this review has already saved, and a footer of bulk actions. Render rebuilds the whole
 * content from the inbox each time. It runs on construction, whenever the inbox raises Changed
 * (posted to the UI thread), and before and after every accept, add-all and undo. Between renders
 * the only state kept is the addingAll flag and the busy set of proposal ids, which the buttons
 * read to disable themselves while a request is in flight. Accepting, adding all and undoing go
 * through the owner's MutateAsync, and failures are reported through owner.Notify.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Spindle.Core;
using Spindle.Windows.Desktop;
using Spindle.Windows.Model;
using Spindle.Windows.Views.Shell;

namespace Spindle.Windows.Views;

/// The agent review panel. Shown only when there is something to look at, and replaced
/// with a quiet "nothing waiting" note once the last proposal is dealt with.
public sealed class ProposalReview : UserControl
{
    /// <summary>
    /// The window supplies the inbox, time formatting, catalog, entries, dialogs and notifications,
    /// so every view built here reads from it.
    /// </summary>
    readonly MainWindow owner;
    readonly ProposalInbox inbox;

    /// True while confirming the whole set, so the button cannot be pressed twice.
    bool addingAll;

    /// Proposals with a confirmation in flight, so a double click cannot save twice.
    readonly HashSet<string> busy = [];

    /// <summary>
    /// Renders once before subscribing, so the panel has content even if the inbox never changes.
    /// </summary>
    public ProposalReview(MainWindow owner)
    {
        this.owner = owner;
        inbox = owner.Proposals;

        Render();
        inbox.Changed += Changed;
        // Unsubscribes when the control leaves the visual tree, so a closed review no longer
        // re-renders on inbox changes.
        DetachedFromVisualTree += (_, _) => inbox.Changed -= Changed;
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the rebuild is posted to the dispatcher rather
    /// than run in place.
    /// </summary>
    void Changed() => Dispatcher.UIThread.Post(Render);

    UserTime Time => owner.Time;
    Catalog Catalog => owner.Catalog;

    // MARK: - Sections

    void Render()
    {
        var pending = inbox.Pending;
        // Each proposal's issues are judged against the whole pending set, so one proposal can
        // block another; the dictionary is computed once and reused by the footer and every row.
        var issues = pending.ToDictionary(p => p.Id,
            p => inbox.Issues(p, pending));
        // Ready means no blocking issue; warnings alone leave a proposal ready to add.
        var ready = pending.Where(p => !issues[p.Id].Any(i => i.Blocking)).ToArray();

        var header = Header(pending);
        header.Margin = new Thickness(24, 22, 24, 18);

        Control body;
        // The empty note appears only when nothing is pending and nothing has been saved in this
        // review, so saved items with undo stay visible after the last proposal is dealt with.
        if (pending.Length == 0 && inbox.Saved.Count == 0)
            body = Empty();
        else
        {
            var days = Ui.Stack(22);
            // Days are ordered ascending, and each section gets only the proposals that fall on
            // that day according to DayOf.
            foreach (var day in pending.Select(DayOf).Distinct().Order())
                days.Children.Add(DaySection(day, [.. pending.Where(p => DayOf(p) == day)], issues));
            if (inbox.Saved.Count > 0)
                days.Children.Add(SavedSection());
            days.Margin = new Thickness(24, 18, 24, 20);
            body = Scroll(days);
        }

        var footer = new Border { Child = Footer(pending, ready), Padding = new Thickness(24, 16) };
        Ui.Res(footer, Border.BackgroundProperty, "CardBackgroundSecondaryBrush");

        // The footer is docked before the body so it keeps its place at the bottom and the
        // scrolling body fills what is left.
        Content = new DockPanel
        {
            Children =
            {
                Ui.Dock(header, Dock.Top),
                Ui.Dock(Ui.Divider(), Dock.Top),
                Ui.Dock(footer, Dock.Bottom),
                body,
            },
        };
    }

    Control Header(AgentProposal[] pending)
    {
        var icon = new Border { Child = Ui.Centered(Ui.Icon("IconBot", "brand")), Width = 36, Height = 36, CornerRadius = new(8) };
        Ui.Res(icon, Border.BackgroundProperty, "BrandTintBrush");

        return Ui.Columns("Auto,*", 12, Ui.Centered(icon),
            Ui.Stack(2,
                Ui.Named(Ui.Text(Title(pending), "subtitle"), "ProposalsTitle"),
                Ui.Wrapped(
                    pending.Length == 0
                        ? "All dealt with. Undo takes back anything saved here."
                        : $"{Count(pending)}. Nothing is saved until you add it.", "secondary")));
    }

    /// Names who proposed, falling back to the set rather than a specific agent when the
    /// proposals came from more than one place.
    string Title(AgentProposal[] pending)
    {
        // A missing client counts as an empty name, and saved proposals count too, so the title
        // stays the same after proposals are accepted.
        var clients = pending.Select(p => p.Client ?? "")
            .Concat(inbox.Saved.Select(d => d.Proposal.Client ?? ""))
            .Distinct().ToArray();
        // Only a single distinct, non-empty client is named. For example, clients "a" and null
        // give ["a", ""], two entries, so the title falls back to "Proposed by your agents".
        return clients is [{ Length: > 0 } name] ? $"Proposed by {name}" : "Proposed by your agents";
    }

    /// "1 new entry and 2 changes", changing only the word that needs to agree.
    public static string Count(IReadOnlyList<AgentProposal> proposals)
    {
        // Any proposal that is not new counts as a change. For example, one new and two changes
        // gives "1 new entry and 2 changes", and an empty list gives "Nothing waiting".
        var created = proposals.Count(p => p.IsNew);
        var changed = proposals.Count - created;

        string[] parts =
        [
            created == 0 ? null : created == 1 ? "1 new entry" : $"{created} new entries",
            changed == 0 ? null : changed == 1 ? "1 change" : $"{changed} changes",
        ];
        // Null parts are dropped, so a single kind is named alone with no "and".
        return parts.OfType<string>().ToArray() is { Length: > 0 } kept
            ? string.Join(" and ", kept)
            : "Nothing waiting";
    }

    Control Footer(AgentProposal[] pending, AgentProposal[] ready)
    {
        var row = Ui.Row(8);
        row.HorizontalAlignment = HorizontalAlignment.Right;

        // The caption appears only when some proposals are blocked and at least one is ready. When
        // all are blocked, the disabled add button says enough.
        if (pending.Length > ready.Length && ready.Length > 0)
        {
            var blocked = pending.Length - ready.Length;
            row.Children.Add(Ui.Margin(
                Ui.Centered(Ui.Text($"{blocked} need{(blocked == 1 ? "s" : "")} a look first",
                    "caption", "secondary")), 0, 0, 8, 0));
        }

        // The close button reads "Done" once nothing is pending, because nothing is left to
        // decide.
        row.Children.Add(Ui.Named(
            Ui.Button(pending.Length == 0 ? "Done" : "Close",
                () => owner.Dialogs.Close()), "ProposalsClose"));

        // Nothing left to decide, so the two bulk actions would only ever do nothing.
        if (pending.Length > 0)
        {
            // The label names the count when only some can go. For example, five pending with
            // three ready reads "Add 3".
            var addAll = Ui.Tip(
                Ui.Named(
                    Ui.Button(addingAll ? "Adding…"
                        : ready.Length == pending.Length ? "Add all"
                        : $"Add {ready.Length}",
                    AddAllAsync, owner.Notify, "primary"), "ProposalsAddAll"),
                "Save every proposal nothing stands in the way of");
            addAll.MinWidth = 100;
            // Disabled while a bulk add is running, so the set cannot be confirmed twice, and when
            // nothing is ready.
            addAll.IsEnabled = ready.Length > 0 && !addingAll;
            row.Children.Add(addAll);
        }

        // With nothing pending there is no discard button, and null is passed to the left column.
        var discard = pending.Length == 0 ? null : Ui.Tip(
            Ui.Named(Ui.Button("Discard all", inbox.DiscardAllAsync, owner.Notify, "danger"),
                "ProposalsDiscardAll"),
            "Throw away every proposal waiting here");

        return Ui.Columns("Auto,*", 8, discard!, row);
    }

    // MARK: - Proposals

    /// The day a proposal is about, from the time it proposes and falling back to the
    /// entry it changes.
    DateOnly DayOf(AgentProposal proposal) =>
        Time.Day(proposal.Fields.Start ?? inbox.Entry(proposal.EntryId)?.Start
            ?? proposal.Original?.Start ?? DateTimeOffset.UtcNow);

    (DateTimeOffset from, DateTimeOffset to) Range(AgentProposal proposal)
    {
        // The request is what the entry would look like once saved. Its Start is assumed to be
        // set, hence the null-forgiving access.
        var request = inbox.Request(proposal);
        var start = request.Start!.Value;
        // An open-ended request runs until now, and an end before the start collapses the span to
        // zero length.
        var end = request.Stop ?? DateTimeOffset.UtcNow;
        return (start, end < start ? start : end);
    }

    Control DaySection(DateOnly day, AgentProposal[] proposals,
        Dictionary<string, List<ProposalIssue>> issues)
    {
        // Rows and the strip list proposals in order of when they start.
        var ordered = proposals.OrderBy(p => Range(p).from).ToArray();
        // Only new entries add time, so a change that moves an existing entry does not inflate the
        // "+ proposed" total.
        var seconds = ordered.Where(p => p.IsNew).Sum(p => (Range(p).to - Range(p).from).TotalSeconds);

        // The total shows only when positive. Otherwise null is passed in its column.
        var heading = Ui.Columns("*,Auto", 8,
            Ui.Text(Time.DayHeading(day), "strong"),
            seconds > 0 ? Ui.Centered(Ui.Text("+" + Time.Duration(seconds) + " proposed", "caption", "secondary", "mono")) : null!);

        return Ui.Stack(10, heading, DayStrip(day, ordered),
            Ui.Stack(8, ordered.Select(p => Row(p, issues[p.Id])).ToArray()));
    }

    /// The day's time as it stands, proposals drawn over it exactly where they land.
    Control DayStrip(DateOnly day, AgentProposal[] proposals)
    {
        // Day bounds come from the user's time zone through Time.StartOf, so the next day's start
        // marks the end of this one.
        var dayStart = Time.StartOf(day);
        var dayEnd = Time.StartOf(day.AddDays(1));
        var now = DateTimeOffset.UtcNow;

        // Only what the day actually holds decides the range, so it never opens on nine
        // o'clock over an evening of work.
        var real = owner.Entries.Where(e => e.Start < dayEnd && (e.Stop ?? now) > dayStart).ToArray();
        var spans = real.Select(e => (e.Start, e.Stop ?? now))
            .Concat(proposals.Select(Range)).ToArray();

        // With nothing on the day, the strip defaults to nine to five counted from the start of
        // the day.
        var first = spans.Length > 0 ? spans.Min(s => s.Item1) : dayStart.AddHours(9);
        var last = spans.Length > 0 ? spans.Max(s => s.Item2) : first.AddHours(8);

        // Rounds to a whole hour in UTC ticks. For example, 10:25 gives 10:00 rounded down and
        // 11:00 rounded up, while an exact 10:00 stays 10:00 both ways.
        DateTimeOffset Hour(DateTimeOffset value, bool up)
        {
            var by = value.UtcTicks - value.UtcTicks % TimeSpan.TicksPerHour;
            return new(by < value.UtcTicks && up ? by + TimeSpan.TicksPerHour : by, TimeSpan.Zero);
        }
        // The start is rounded down but never earlier than the start of the day. The end is
        // rounded up and is at least four hours past the start, so a short day still has a
        // readable scale.
        var from = Hour(first, false) < dayStart ? dayStart : Hour(first, false);
        var to = Hour(last, true) < from.AddHours(4) ? from.AddHours(4) : Hour(last, true);

        var hours = (int)(to - from).TotalHours;
        // Hour lines thin out as the range grows. For example, 9:40–17:15 gives 9:00–18:00, nine
        // hours, a step of 2, and lines at 9, 11, 13, 15 and 17.
        var step = hours > 12 ? 3 : hours > 6 ? 2 : 1;

        var strip = new StripPanel { Height = 46 };
        strip.Add(Ui.Res(new Border { CornerRadius = new(6) }, Border.BackgroundProperty, "SubtleFillHoverBrush"), 0, 1, 0, 30, false, 0);

        // Positions are fractions of the range, clamped to 0–1 so anything starting before or
        // running past the range is pinned to an edge.
        double At(DateTimeOffset at) => Math.Clamp((at - from).TotalSeconds / (to - from).TotalSeconds, 0, 1);

        for (var i = 0; i <= hours; i += step)
        {
            var at = from.AddHours(i);
            // The thin hour line shares the bars' band, and the time label sits under it.
            strip.Add(Ui.Res(new Border { Width = 1 }, Border.BackgroundProperty, "DividerBrush"), At(at), null, 0, 30, false, 0);
            var marker = Ui.Text(Time.Clock(at), "caption", "tertiary", "mono");
            marker.FontSize = 10;
            // Below the bars, so a proposal over that hour cannot hide it.
            strip.Add(marker, At(at), null, 32, 14, true, 0);
        }

        foreach (var entry in real)
        {
            // Existing entries are tinted in their project's colour at reduced strength.
            var block = Ui.Tip(
                new Border { CornerRadius = new(4), Background = Ui.ProjectBrush(Catalog.Project(entry.ProjectId)?.Color, 0.35) },
                entry.Description.Length == 0 ? "No description" : entry.Description);
            // When no project colour yields a brush, a neutral chip brush is used instead.
            if (block.Background is null)
                Ui.Res(block, Border.BackgroundProperty, "ChipBackgroundBrush");
            strip.Add(block, At(entry.Start), At(entry.Stop ?? now), 6, 18, false, 2);
        }

        foreach (var proposal in proposals)
        {
            var span = Range(proposal);
            // Proposals take the colour of the project they would save, not the one the entry has
            // now.
            var color = Catalog.Project(inbox.Request(proposal).ProjectId)?.Color;
            strip.Add(ProposalViews.Dashed(color, 4, 1.5, 0.12), At(span.from), At(span.to), 2, 26, false, 4);
        }

        return Ui.Named(strip, "ProposalDayStrip");
    }

    Control Row(AgentProposal proposal, List<ProposalIssue> issues)
    {
        // The entry is null for a new proposal, and may also be null for a change whose entry is
        // no longer in the inbox.
        var entry = inbox.Entry(proposal.EntryId);
        var request = inbox.Request(proposal);

        var blocked = issues.Any(i => i.Blocking);
        // Pending here means this proposal's accept or undo is in flight, not that the proposal is
        // waiting.
        var pending = busy.Contains(proposal.Id);

        // What the entry becomes, in the shape it will have once it is saved.
        var parts = ProposalIssues.Parts(request);
        // A proposal counts as divided only when it has several parts and at least one part
        // carries its own description. Then the per-part lines replace the single description
        // line.
        var divided = parts.Length > 1
            && parts.Any(p => p.Description is not null);

        var stack = Ui.Stack(4);

        var line = Ui.Row(6);
        if (!proposal.IsNew)
            line.Children.Add(Ui.Res(Ui.Classed(new Border { Child = Ui.Text("Change", "caption", "medium") }, "chip"),
                Border.BackgroundProperty, "BrandTintBrush"));
        if (!divided)
        {
            var description = Ui.Text(
                string.IsNullOrEmpty(request.Description) ? "No description" : request.Description,
                "medium", string.IsNullOrEmpty(request.Description) ? "secondary" : "");
            description.TextTrimming = TextTrimming.CharacterEllipsis;
            line.Children.Add(Ui.Centered(description));
        }
        // A new, divided proposal has neither the chip nor the description, so the empty row is
        // left out rather than adding a gap.
        if (line.Children.Count > 0) stack.Children.Add(line);

        stack.Children.Add(divided ? PartLines(parts) : Work(parts, request));

        if (entry is not null && !proposal.IsNew)
        {
            // Changes returns null when nothing it compares differs, and only a non-null result is
            // added.
            var changes = Changes(proposal, entry, request, parts);
            if (changes is not null) stack.Children.Add(changes);
        }

        if (proposal.Reason.Length > 0)
        {
            var reason = Ui.Wrapped("“" + proposal.Reason + "”", "caption", "secondary");
            // An agent's reason is capped at two lines so a long one cannot stretch the card.
            reason.MaxLines = 2;
            stack.Children.Add(reason);
        }

        foreach (var issue in issues)
            stack.Children.Add(Ui.Named(Ui.Columns("Auto,*", 6,
                Ui.Icon(issue.Blocking ? "IconErrorCircleFilled" : "IconWarningFilled",
                    issue.Blocking ? "critical" : "caution", "small"),
                Ui.Wrapped(issue.Message, "caption", issue.Blocking ? "critical" : "caution")), "ProposalIssue"));

        // Start is assumed set on the request, as in Range.
        var when = Ui.Text(Time.Span(request.Start!.Value, request.Stop), "secondary", "mono");
        when.HorizontalAlignment = HorizontalAlignment.Right;
        // An open-ended request is measured until now, and the length is clamped so it never shows
        // negative.
        var length = Ui.Text(Time.Duration(Math.Max(0, ((request.Stop ?? DateTimeOffset.UtcNow) - request.Start!.Value).TotalSeconds)), "strong", "mono");
        length.HorizontalAlignment = HorizontalAlignment.Right;
        var span = Ui.Stack(2, when, length);

        var accept = Ui.Tip(
            Ui.Named(Ui.Button(proposal.IsNew ? "Add" : "Apply",
                () => AcceptAsync(proposal), owner.Notify, "primary"), "ProposalAccept"),
            blocked ? "Edit it first: " + issues.First(i => i.Blocking).Message : "Save it as proposed");
        accept.MinWidth = 76;
        accept.HorizontalAlignment = HorizontalAlignment.Stretch;
        accept.HorizontalContentAlignment = HorizontalAlignment.Center;
        accept.IsEnabled = !blocked && !pending;

        // Edit closes the review and hands this proposal back to be edited. A change needs
        // the entry it is about to still be there.
        var edit = Ui.Named(Ui.Button("Edit…", () => owner.Dialogs.Close(proposal),
            "subtle"), "ProposalEdit");
        // A change can only be edited while its entry is still there; a new proposal can always be
        // edited.
        edit.IsEnabled = !pending && (entry is not null || proposal.IsNew);

        var discard = Ui.Named(Ui.IconButton("IconDismiss", "Discard",
            () => inbox.DiscardAsync(proposal), owner.Notify, "small"), "ProposalDiscard");
        discard.IsEnabled = !pending;

        var buttons = Ui.Stack(6, accept, Ui.Row(2, edit, discard));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        // A rule down the left names the project by its own colour, the read a project
        // column would have given. Grey when there is no project colour to show.
        var rule = new Border { Width = 4, CornerRadius = new(2), Background = Ui.ProjectBrush(Catalog.Project(request.ProjectId)?.Color, 1) };
        if (rule.Background is null)
            Ui.Res(rule, Border.BackgroundProperty, "TextTertiaryBrush");

        var row = Ui.Columns("Auto,*,Auto,Auto", 12, rule, stack, span, buttons);
        row.Margin = new(12);

        // Dashed, so unsaved change is the same thing everywhere it appears.
        var edge = new Rectangle { RadiusX = 8, RadiusY = 8, StrokeThickness = 1, StrokeDashArray = [5, 3] };
        // A blocked proposal gets a critical-coloured, more opaque dashed edge.
        Ui.Res(edge, Shape.StrokeProperty, blocked ? "CriticalBrush" : "ControlStrongStrokeBrush");
        edge.Opacity = blocked ? 0.6 : 0.45;

        var card = Ui.Res(new Border { CornerRadius = new(8) }, Border.BackgroundProperty, "CardBackgroundBrush");

        // Card, edge and row are stacked in the same panel, so the dashed outline is drawn over
        // the background.
        var panel = new Panel { Children = { card, edge, row } };

        // The whole proposal read as one sentence, rather than each label and value on its
        // own, which is how a reviewer would take it in by listening.
        return Ui.Spoken(Ui.Named(panel, "Proposal"), Spoken(proposal, request));
    }

    /// <summary>
    /// Mirrors the visible row's fallbacks, so the spoken text and the card say the same thing.
    /// </summary>
    string Spoken(AgentProposal proposal, TimeEntryRequest request) =>
        $"{(proposal.IsNew ? "New entry" : "Change")}: "
        + (string.IsNullOrEmpty(request.Description) ? "No description" : request.Description)
        + ", " + Time.Span(request.Start!.Value, request.Stop);

    /// A divided proposal shows its parts rather than one flattened guess about the work,
    /// one swatch and percentage per line and the description that task takes. "No
    /// description" where the agent did not say, so that nothing here pretends somebody
    /// wrote something on their behalf.
    Control PartLines(SplitPart[] parts)
    {
        var stack = Ui.Stack(3);
        foreach (var part in parts)
        {
            // A null description is treated as empty, so both fall back to "No description" in the
            // secondary style.
            var description = part.Description ?? "";
            var project = Catalog.Project(part.ProjectId);

            var text = Ui.Text(description.Length == 0 ? "No description" : description,
                description.Length == 0 ? "secondary" : "");
            text.TextTrimming = TextTrimming.CharacterEllipsis;

            stack.Children.Add(Ui.Named(Ui.Columns("Auto,Auto,Auto,*", 6,
                Ui.Dot(Catalog.ColorOf(part), 7), Ui.Text(project?.Name ?? "No project", "medium"),
                Ui.Text(part.Percent + "%", "secondary", "mono"), text), "ProposalPart"));
        }
        return stack;
    }

    // MARK: - What a proposal changes

    Control Work(SplitPart[] parts, TimeEntryRequest request)
    {
        // Several parts get the split label, and a single part shows the request's own project and
        // task.
        if (parts.Length > 1) return SplitViews.Label(Catalog, parts);
        return SplitViews.ProjectOrNone(Catalog, request.ProjectId, request.TaskId, true);
    }

    Control? Changes(AgentProposal proposal, TimeEntryResponse entry, TimeEntryRequest request,
        SplitPart[] parts)
    {
        // An open stop reads "now", matching how open entries are drawn elsewhere.
        string Span(DateTimeOffset start, DateTimeOffset? stop) =>
            Time.Clock(start) + "–" + (stop is { } end ? Time.Clock(end) : "now");

        var fields = proposal.Fields;
        var lines = Ui.Stack(1);

        // Time is listed whenever the proposal sets a start or stop, even if the values happen to
        // match the entry.
        if (fields.Start is not null || fields.Stop is not null)
            lines.Children.Add(Line("Time", Span(entry.Start, entry.Stop) + " → " + Span(request.Start!.Value, request.Stop)));

        // Work is compared by display name, so a change whose parts name the same project and
        // split is not listed.
        var was = WorkName(EntryParts.Parts(entry));
        var now = WorkName(parts);
        if (fields.Work is not null && was != now)
            lines.Children.Add(Line("Project", was + " → " + now));

        // Only the old description is shown, because the new one already heads the row.
        if (fields.Description is not null && request.Description != entry.Description)
            lines.Children.Add(Line("Description",
                "was “" + (entry.Description.Length == 0 ? "No description" : entry.Description) + "”"));

        return lines.Children.Count == 0 ? null : lines;
    }

    /// <summary>
    /// A single part is named directly, so at least one part is expected here.
    /// </summary>
    string WorkName(IReadOnlyList<SplitPart> parts) => parts.Count > 1
        ? Catalog.Describe(parts)
        : Catalog.Name(parts[0]);

    static Control Line(string label, string value)
    {
        var name = Ui.Text(label, "caption", "secondary");
        name.Width = 76;
        var text = Ui.Wrapped(value, "caption", "mono");
        text.MaxLines = 2;
        return Ui.Columns("Auto,*", 6, name, text);
    }

    /// What this review has already saved, each one undoable on its own while the agent's
    /// proposals stay open.
    Control SavedSection()
    {
        // Each saved item is shown as it now stands, from the current entry when the inbox has it,
        // otherwise from the state before saving.
        var rows = inbox.Saved.Select(item =>
        {
            var request = item.Proposal.Request(inbox.Entry(item.EntryId) ?? item.Before);
            var description = string.IsNullOrEmpty(request.Description) ? "No description" : request.Description;

            var undo = Ui.Named(Ui.Button("Undo", () => UndoAsync(item), owner.Notify, "subtle"), "ProposalUndo");
            // Disabled while this proposal's undo is in flight, because undo uses the same busy
            // set as accept.
            undo.IsEnabled = !busy.Contains(item.Proposal.Id);

            var text = Ui.Text(description);
            text.TextTrimming = TextTrimming.CharacterEllipsis;

            var row = Ui.Columns("Auto,*,Auto,Auto,Auto", 10,
                Ui.Centered(Ui.Icon("IconCheckmarkCircleFilled", "success", "small")), Ui.Centered(text),
                Ui.Centered(Ui.Text(item.Before is null ? "added" : "changed", "secondary")),
                Ui.Centered(Ui.Text(Time.Span(request.Start!.Value, request.Stop), "secondary", "mono")),
                undo);

            var sheet = Ui.Res(new Border { Child = row, Padding = new(12, 6), CornerRadius = new(8) }, Border.BackgroundProperty, "SubtleFillHoverBrush");
            return Ui.Named(sheet, "ProposalSaved");
        });

        return Ui.Stack(6, [Ui.Text("Saved in this review", "strong"), .. rows]);
    }

    // MARK: - Confirming

    /// Only this proposal and exactly what it asks for.
    async Task AcceptAsync(AgentProposal proposal)
    {
        // HashSet.Add returns false when the id is already there, so a second click during a save
        // returns at once.
        if (!busy.Add(proposal.Id)) return;
        // Renders before awaiting so the row's buttons show as disabled while the save runs.
        Render();
        try
        {
            await owner.MutateAsync(() => inbox.AcceptAsync(proposal));
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException
            or InvalidOperationException or TaskCanceledException)
        {
            // The proposal is still here, unchanged, so saving it again may hold on the retry.
            owner.Notify(exception is ApiException or InvalidOperationException
                ? exception.Message : proposal.IsNew
                    ? "Couldn't add the entry."
                    : "Couldn't change the entry.");
        }
        finally
        {
            // Cleared in finally, so the row is enabled again whether the save worked or failed.
            busy.Remove(proposal.Id);
            Render();
        }
    }

    async Task AddAllAsync()
    {
        // Set and rendered before the request, so the button reads "Adding…" and is disabled for
        // its whole run.
        addingAll = true;
        Render();
        (int saved, int blocked) result = (0, 0);
        try
        {
            // No failure is caught here, so an exception reaches the caller after finally has
            // reset the button, and the notices below run only on success.
            await owner.MutateAsync(async () => result = await inbox.AcceptAllAsync());
        }
        finally
        {
            // The button reads "Adding…" while the server is being asked, so it is put back
            // no matter what happened, including the proposals clearing out from under it.
            addingAll = false;
            Render();
        }

        // Blocked proposals stay open and are reported. The dialog closes with a success notice
        // only when nothing blocked and nothing is left pending. For example, saving 4 with 0
        // blocked and none left reads "Saved 4 proposals".
        if (result.blocked > 0)
            owner.Notify($"{result.blocked} couldn't be saved. They are still here.");
        else if (inbox.Pending.Length == 0)
        {
            owner.Notify(result.saved == 1 ? "Saved 1 proposal" : $"Saved {result.saved} proposals",
                NoticeKind.Success);
            owner.Dialogs.Close();
        }
    }

    async Task UndoAsync(ProposalInbox.Done item)
    {
        // Same guard as accepting: an undo already running for this proposal turns a second click
        // into a no-op.
        if (!busy.Add(item.Proposal.Id)) return;
        Render();
        try
        {
            await owner.MutateAsync(() => inbox.UndoAsync(item));
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException
            or InvalidOperationException or TaskCanceledException)
        {
            // As with accepting, API and invalid-operation messages are shown directly, and
            // network failures and cancellations get a generic line.
            owner.Notify(exception is ApiException or InvalidOperationException
                ? exception.Message : "Couldn't take it back.");
        }
        finally
        {
            // Released in finally, so the undo button comes back whatever the outcome.
            busy.Remove(item.Proposal.Id);
            Render();
        }
    }

    // MARK: - Empty

    Control Empty()
    {
        var note = Ui.Wrapped("When you ask Claude Code or Codex to add or change time, what they propose waits here.", "secondary");
        note.TextAlignment = TextAlignment.Center;

        var empty = Ui.Stack(6,
            Ui.Centered(Ui.Icon("IconBot", "secondary", "large")),
            Ui.Centered(Ui.Text("Nothing waiting", "bodyLarge")),
            note);
        empty.Margin = new Thickness(48, 56);
        return Ui.Named(empty, "ProposalsEmpty");
    }

    /// <summary>
    /// The height cap keeps a long list scrolling inside the panel instead of pushing the footer
    /// out of view.
    /// </summary>
    static ScrollViewer Scroll(Control content) => new() { Content = content, MaxHeight = 520 };
}
