// A stand-in for the Spindle server: summary, detailed and weekly reports summed from the stored entries, and their csv, xlsx and pdf exports.
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Spindle.Core;

namespace SpindleServer;

/// <summary>The filters every report takes.</summary>
public sealed record Filter(DateOnly? From, DateOnly? To, Guid[] UserIds, Guid[] ProjectIds, Guid[] ClientIds, Guid[] TaskIds,
    Guid[] TagIds, bool? Billable, string? Description, RoundingMode Rounding, int RoundingMinutes);

/// <summary>One part of one entry (a whole entry unless it is split), rounded, on the day it started.</summary>
public sealed record Row(TimeEntryResponse Entry, User User, DateOnly Day, ProjectResponse? Project, Guid? TaskId, bool Billable, string Description, long Seconds, decimal? Amount);

public sealed record Label(string Key, Guid? Id, string Name, string? Detail, string? Color);

public sealed class Reports(Store store, Workspace ws, User user)
{
    private readonly TimeZoneInfo zone = TimeZoneInfo.TryFindSystemTimeZoneById(user.TimeZone, out var found) ? found : TimeZoneInfo.Utc;

    public static void Map(RouteGroupBuilder api, Store store)
    {
        var reports = api.MapGroup("/workspaces/{wid:guid}/reports");
        reports.MapPost("/summary", (HttpContext c, Guid wid, SummaryReportRequest r) => Run(c, store, wid, x => Results.Ok(x.Summary(r))));
        reports.MapPost("/detailed", (HttpContext c, Guid wid, DetailedReportRequest r) => Run(c, store, wid, x => Results.Ok(x.Detailed(r))));
        reports.MapPost("/weekly", (HttpContext c, Guid wid, WeeklyReportRequest r) => Run(c, store, wid, x => Results.Ok(x.Weekly(r))));
        reports.MapPost("/summary/export", (HttpContext c, Guid wid, string format, SummaryReportRequest r) =>
            Run(c, store, wid, x => Export(format, "summary", r.From, r.To, x.SummaryTable(x.Summary(r), r))));
        reports.MapPost("/detailed/export", (HttpContext c, Guid wid, string format, DetailedReportRequest r) =>
            Run(c, store, wid, x => Export(format, "detailed", r.From, r.To, x.DetailedTable(x.Detailed(r with { Page = 1, PageSize = int.MaxValue })))));
        reports.MapPost("/weekly/export", (HttpContext c, Guid wid, string format, WeeklyReportRequest r) => Run(c, store, wid, x =>
        {
            var weekly = x.Weekly(r);
            return Export(format, "weekly", weekly.Days.FirstOrDefault(), weekly.Days.LastOrDefault(), x.WeeklyTable(weekly));
        }));
    }

    private static IResult Run(HttpContext c, Store store, Guid wid, Func<Reports, IResult> report) =>
        store.Refuse(c, wid, out var ws) ?? report(new Reports(store, ws, c.Me().User));

    private DateOnly Today => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
    private DateOnly WeekOf(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek - user.Preferences.WeekStart + 7) % 7));

    /// <summary>The parts of the workspace's finished entries that pass the filters.</summary>
    public Row[] Rows(Filter f)
    {
        var rows = new List<Row>();
        foreach (var entry in ws.Entries)
        {
            var e = entry.Value;
            if (e.Stop is not { } stop) continue;
            var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(e.Start, zone).DateTime);
            if (day < f.From || day > f.To || f.UserIds.Length > 0 && !f.UserIds.Contains(entry.UserId)) continue;
            if (f.TagIds.Length > 0 && !e.TagIds.Intersect(f.TagIds).Any()) continue;
            if (!string.IsNullOrWhiteSpace(f.Description) && !e.Description.Contains(f.Description.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            var parts = SplitMath.Divide(e, Round((long)(stop - e.Start).TotalSeconds, f));
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                var project = ws.Projects.FirstOrDefault(p => p.Id == part.ProjectId);
                if (f.ProjectIds.Length > 0 && !f.ProjectIds.Contains(project?.Id ?? Guid.Empty)) continue;
                if (f.ClientIds.Length > 0 && !f.ClientIds.Contains(project?.ClientId ?? Guid.Empty)) continue;
                if (f.TaskIds.Length > 0 && !f.TaskIds.Contains(part.TaskId ?? Guid.Empty) || f.Billable is { } b && part.IsBillable != b) continue;
                var rate = project?.HourlyRate ?? ws.Settings.DefaultHourlyRate;
                var amount = rate is { } r ? part.IsBillable ? Math.Round(part.Seconds / 3600m * r, 2) : 0 : (decimal?)null;
                var description = e.Shares.Length > 1 ? e.Shares[i].Description ?? e.Description : e.Description;
                rows.Add(new Row(e, store.Users.First(u => u.Id == entry.UserId), day, project, part.TaskId, part.IsBillable, description, part.Seconds, amount));
            }
        }
        return [.. rows];
    }

    private static long Round(long seconds, Filter f)
    {
        var q = Math.Max(1, f.RoundingMinutes) * 60L;
        return f.Rounding switch
        {
            RoundingMode.Nearest => (seconds + q / 2) / q * q,
            RoundingMode.Up => (seconds + q - 1) / q * q,
            RoundingMode.Down => seconds / q * q,
            _ => seconds,
        };
    }

    private static decimal? Amount(IEnumerable<Row> rows) => rows.Any(r => r.Amount is not null) ? rows.Sum(r => r.Amount ?? 0) : null;
    private static long Billable(IEnumerable<Row> rows) => rows.Where(r => r.Billable).Sum(r => r.Seconds);

    private static ReportTotals Totals(Row[] rows) => new()
    {
        Seconds = rows.Sum(r => r.Seconds), BillableSeconds = Billable(rows), Amount = Amount(rows),
        EntryCount = rows.Select(r => r.Entry.Id).Distinct().Count(),
    };

    private IEnumerable<Label> Labels(Row r, ReportGrouping by)
    {
        var client = ws.Clients.FirstOrDefault(c => c.Id == r.Project?.ClientId);
        return by switch
        {
            ReportGrouping.Project => [r.Project is { } p ? new(p.Id.ToString(), p.Id, p.Name, client?.Name, p.Color) : new("none", null, "No project", null, null)],
            ReportGrouping.Client => [client is null ? new("none", null, "No client", null, null) : new(client.Id.ToString(), client.Id, client.Name, null, null)],
            ReportGrouping.User => [new(r.User.Id.ToString(), r.User.Id, r.User.FullName, r.User.Email, null)],
            ReportGrouping.Tag => r.Entry.TagIds.Length == 0 ? [new("none", null, "No tag", null, null)]
                : r.Entry.TagIds.Select(id => new Label(id.ToString(), id, ws.Tags.FirstOrDefault(t => t.Id == id)?.Name ?? "", null, null)),
            ReportGrouping.Task => r.Project?.Tasks.FirstOrDefault(t => t.Id == r.TaskId) is { } task
                ? [new(task.Id.ToString(), task.Id, task.Name, r.Project.Name, r.Project.Color)] : [new("none", null, "No task", null, null)],
            _ => [new(r.Description, null, r.Description.Length == 0 ? "No description" : r.Description, null, null)],
        };
    }

    /// <summary>The rows under each label, the largest first; an entry with several tags counts under each.</summary>
    private IEnumerable<(Label Label, Row[] Rows)> Grouped(IEnumerable<Row> rows, ReportGrouping by) => rows
        .SelectMany(r => Labels(r, by).Select(label => (label, r)))
        .GroupBy(x => x.label.Key)
        .Select(g => (g.First().label, g.Select(x => x.r).ToArray()))
        .OrderByDescending(g => g.Item2.Sum(r => r.Seconds));

    public SummaryReport Summary(SummaryReportRequest q)
    {
        var rows = Rows(new(q.From, q.To, q.UserIds, q.ProjectIds, q.ClientIds, q.TaskIds, q.TagIds, q.Billable, q.Description, q.Rounding, q.RoundingMinutes));
        var from = q.From ?? (rows.Length > 0 ? rows.Min(r => r.Day) : Today);
        var to = q.To ?? (rows.Length > 0 ? rows.Max(r => r.Day) : Today);
        var days = to.DayNumber - from.DayNumber + 1;
        var resolution = days <= 31 ? ReportResolution.Day : days <= 183 ? ReportResolution.Week : ReportResolution.Month;
        DateOnly Bucket(DateOnly d) => resolution switch { ReportResolution.Day => d, ReportResolution.Week => WeekOf(d), _ => new(d.Year, d.Month, 1) };
        var buckets = new List<ReportBucket>();
        for (var start = Bucket(from); start <= to; start = resolution switch { ReportResolution.Day => start.AddDays(1), ReportResolution.Week => start.AddDays(7), _ => start.AddMonths(1) })
        {
            var inside = rows.Where(r => Bucket(r.Day) == start).ToArray();
            buckets.Add(new ReportBucket { Start = start, Seconds = inside.Sum(r => r.Seconds), BillableSeconds = Billable(inside) });
        }
        SummaryGroup Group(Label l, Row[] g, ReportGrouping? sub) => new()
        {
            Key = l.Key, Id = l.Id, Name = l.Name, Detail = l.Detail, Color = l.Color, Seconds = g.Sum(r => r.Seconds),
            BillableSeconds = Billable(g), Amount = Amount(g),
            SubGroups = sub is { } by ? [.. Grouped(g, by).Select(s => Group(s.Label, s.Rows, null))] : [],
        };
        return new SummaryReport
        {
            Currency = ws.Settings.Currency, Totals = Totals(rows), Resolution = resolution, Buckets = [.. buckets],
            Groups = [.. Grouped(rows, q.GroupBy).Select(g => Group(g.Label, g.Rows, q.SubGroupBy))],
        };
    }

    public DetailedReport Detailed(DetailedReportRequest q)
    {
        var rows = Rows(new(q.From, q.To, q.UserIds, q.ProjectIds, q.ClientIds, q.TaskIds, q.TagIds, q.Billable, q.Description, q.Rounding, q.RoundingMinutes));
        var total = Math.Max(1, rows.Sum(r => r.Seconds));
        var entries = rows.GroupBy(r => r.Entry.Id).Select(g =>
        {
            var (e, first) = (g.First().Entry, g.First());
            var project = ws.Projects.FirstOrDefault(p => p.Id == e.ProjectId);
            return new DetailedEntry
            {
                Id = e.Id, UserId = first.User.Id, UserName = first.User.FullName, Description = e.Description,
                ProjectId = e.ProjectId, ProjectName = project?.Name, ProjectColor = project?.Color,
                ClientName = ws.Clients.FirstOrDefault(c => c.Id == project?.ClientId)?.Name,
                TaskId = e.TaskId, TaskName = project?.Tasks.FirstOrDefault(t => t.Id == e.TaskId)?.Name,
                TagIds = e.TagIds, Tags = [.. e.TagIds.Select(id => ws.Tags.FirstOrDefault(t => t.Id == id)?.Name ?? "")],
                IsBillable = e.IsBillable, Start = e.Start, Stop = e.Stop!.Value, Seconds = g.Sum(r => r.Seconds),
                Amount = Amount(g), Percent = (int)(g.Sum(r => r.Seconds) * 100 / total), Shares = e.Shares,
            };
        }).ToList();
        Func<DetailedEntry, object> key = q.Sort switch
        {
            ReportSort.Duration => e => e.Seconds,
            ReportSort.Description => e => e.Description,
            ReportSort.User => e => e.UserName,
            ReportSort.Project => e => e.ProjectName ?? "",
            ReportSort.Earned => e => e.Amount ?? 0,
            _ => e => e.Start,
        };
        var sorted = q.Descending ? entries.OrderByDescending(key) : entries.OrderBy(key);
        var (page, size) = (Math.Max(1, q.Page), q.PageSize > 0 ? q.PageSize : 50);
        return new DetailedReport
        {
            Currency = ws.Settings.Currency, Totals = Totals(rows), Page = page, PageSize = size, TotalCount = entries.Count,
            Entries = [.. sorted.Skip((int)Math.Min(int.MaxValue, (page - 1L) * size)).Take(size)],
        };
    }

    public WeeklyReport Weekly(WeeklyReportRequest q)
    {
        var from = q.From ?? WeekOf(Today);
        var to = q.To ?? from.AddDays(6);
        var rows = Rows(new(from, to, q.UserIds, q.ProjectIds, q.ClientIds, q.TaskIds, q.TagIds, q.Billable, q.Description, q.Rounding, q.RoundingMinutes));
        DateOnly[] days = [.. Enumerable.Range(0, Math.Max(0, to.DayNumber - from.DayNumber + 1)).Select(from.AddDays)];
        long[] PerDay(Row[] g) => [.. days.Select(d => g.Where(r => r.Day == d).Sum(r => r.Seconds))];
        return new WeeklyReport
        {
            Currency = ws.Settings.Currency, Totals = Totals(rows), Days = days, DayTotals = PerDay(rows),
            Rows = [.. Grouped(rows, q.GroupBy).Select(g => new WeeklyRow
            {
                Key = g.Label.Key, Id = g.Label.Id, Name = g.Label.Name, Detail = g.Label.Detail, Color = g.Label.Color,
                Days = PerDay(g.Rows), Seconds = g.Rows.Sum(r => r.Seconds), Amount = Amount(g.Rows),
            })],
        };
    }

    // Exports: each report as a table of cells, written out as csv, xlsx or pdf.

    private static string Clock(long seconds) => $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}";
    private static decimal Hours(long seconds) => Math.Round(seconds / 3600m, 2);

    public List<object?[]> SummaryTable(SummaryReport report, SummaryReportRequest q)
    {
        var table = new List<object?[]> { new object?[] { q.GroupBy.ToString(), q.SubGroupBy?.ToString() ?? "", "Duration", "Hours", "Amount" } };
        foreach (var group in report.Groups)
        {
            table.Add([group.Name, "", Clock(group.Seconds), Hours(group.Seconds), group.Amount]);
            table.AddRange(group.SubGroups.Select(s => new object?[] { "", s.Name, Clock(s.Seconds), Hours(s.Seconds), s.Amount }));
        }
        table.Add(["Total", "", Clock(report.Totals.Seconds), Hours(report.Totals.Seconds), report.Totals.Amount]);
        return table;
    }

    public List<object?[]> DetailedTable(DetailedReport report)
    {
        var table = new List<object?[]> { new object?[] { "Date", "Start", "Stop", "User", "Project", "Client", "Task", "Description", "Tags", "Billable", "Duration", "Hours", "Amount" } };
        foreach (var e in report.Entries)
        {
            var (start, stop) = (TimeZoneInfo.ConvertTime(e.Start, zone), TimeZoneInfo.ConvertTime(e.Stop, zone));
            table.Add([start.ToString("yyyy-MM-dd"), start.ToString("HH:mm"), stop.ToString("HH:mm"), e.UserName, e.ProjectName, e.ClientName,
                e.TaskName, e.Description, string.Join(", ", e.Tags), e.IsBillable ? "Yes" : "No", Clock(e.Seconds), Hours(e.Seconds), e.Amount]);
        }
        return table;
    }

    public List<object?[]> WeeklyTable(WeeklyReport report)
    {
        var table = new List<object?[]> { new object?[] { "Name" }.Concat(report.Days.Select(d => (object?)d.ToString("ddd yyyy-MM-dd", CultureInfo.InvariantCulture))).Append("Total").ToArray() };
        table.AddRange(report.Rows.Select(r => new object?[] { r.Name }.Concat(r.Days.Select(s => (object?)Clock(s))).Append(Clock(r.Seconds)).ToArray()));
        table.Add(new object?[] { "Total" }.Concat(report.DayTotals.Select(s => (object?)Clock(s))).Append(Clock(report.Totals.Seconds)).ToArray());
        return table;
    }

    private static IResult Export(string format, string kind, DateOnly? from, DateOnly? to, List<object?[]> table)
    {
        var name = $"spindle-{kind}-report{(from is { } f ? $"-{f:yyyy-MM-dd}" : "")}{(to is { } t ? $"-to-{t:yyyy-MM-dd}" : "")}.{format}";
        return format switch
        {
            "csv" => Results.File(Encoding.UTF8.GetBytes(Csv(table)), "text/csv", name),
            "xlsx" => Results.File(Xlsx(table), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", name),
            "pdf" => Results.File(Pdf($"Spindle {kind} report", table), "application/pdf", name),
            _ => Http.Fail(400, "Choose csv, xlsx or pdf."),
        };
    }

    private static string Text(object? cell) => Convert.ToString(cell, CultureInfo.InvariantCulture) ?? "";

    private static string Csv(List<object?[]> table) => string.Concat(table.Select(row => string.Join(",", row.Select(cell =>
        Text(cell) is var text && text.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text)) + "\r\n"));

    private static byte[] Xlsx(List<object?[]> table)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Report");
        for (var r = 0; r < table.Count; r++)
            for (var c = 0; c < table[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(table[r][c], CultureInfo.InvariantCulture);
        sheet.Row(1).Style.Font.Bold = true;
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    private static byte[] Pdf(string title, List<object?[]> table)
    {
        GlobalFontSettings.FontResolver ??= new SystemFont();
        using var document = new PdfDocument();
        var (font, bold) = (new XFont("Sans", 8), new XFont("Sans", 8, XFontStyleEx.Bold));
        PdfPage? page = null;
        XGraphics? g = null;
        double y = 0;
        foreach (var (row, index) in table.Select((row, i) => (row, i)))
        {
            if (g is null || y > page!.Height.Point - 40)
            {
                g?.Dispose();
                page = document.AddPage();
                page.Orientation = PdfSharp.PageOrientation.Landscape;
                g = XGraphics.FromPdfPage(page);
                g.DrawString(title, new XFont("Sans", 14, XFontStyleEx.Bold), XBrushes.Black, 40, 50);
                y = 80;
            }
            var width = (page!.Width.Point - 80) / row.Length;
            for (var c = 0; c < row.Length; c++)
            {
                var text = Text(row[c]);
                while (text.Length > 1 && g.MeasureString(text, font).Width > width - 4) text = text[..^1];
                g.DrawString(text, index == 0 ? bold : font, XBrushes.Black, 40 + c * width, y);
            }
            y += 14;
        }
        g?.Dispose();
        using var stream = new MemoryStream();
        document.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>The one font the pdf export writes with: the first of this machine's own TrueType fonts.</summary>
    private sealed class SystemFont : IFontResolver
    {
        private static readonly Lazy<byte[]> Bytes = new(() => File.ReadAllBytes(
            new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts", "/System/Library/Fonts" }
                .Where(d => d.Length > 0 && Directory.Exists(d))
                .SelectMany(d => Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories))
                .OrderBy(p => Path.GetFileName(p).ToLowerInvariant() is "dejavusans.ttf" or "arial.ttf" ? 0 : 1)
                .FirstOrDefault() ?? throw new FileNotFoundException("No TrueType font was found on this machine for the pdf export.")));

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new("system", bold, italic);
        public byte[] GetFont(string faceName) => Bytes.Value;
    }
}
