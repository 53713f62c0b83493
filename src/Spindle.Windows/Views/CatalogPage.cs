/*
 * Base for catalog pages: it builds a fixed header (title, subtitle and a toolbar supplied by the
 * subclass) above a scrolling body. Subclasses fill that body with either an empty-state message
 * or a table of rows. Loading and every mutation go through the owner window, which reloads the
 * catalog, and failures become notices. Render is then called so the subclass redraws from the
 * reloaded data. Row menus are built with Item and duplicated for each row's right-click menu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Spindle.Windows.Views.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Spindle.Windows.Views;

public abstract class CatalogPage : UserControl, ILoadable
{
    protected readonly MainWindow owner;
    private readonly ContentControl body = new();

    protected CatalogPage(MainWindow owner, string title, string subtitle)
    {
        this.owner = owner;
        var heading = Ui.Stack(2,
            Ui.Text(title, "title"),
            Ui.Wrapped(subtitle, "secondary"));
        var header = Ui.Stack(14, heading, Toolbar());
        header.Margin = new Thickness(32, 20, 32, 12);
        body.Margin = new Thickness(32, 4, 32, 32);
        Content = new DockPanel {
            Children = { Ui.Dock(header, Dock.Top), new ScrollViewer { Content = body } }
        };
    }

    protected abstract Control Toolbar();
    protected abstract void Render();

    public virtual async Task LoadAsync()
    {
        // A reload failure is reported but not rethrown, so Render still runs with whatever
        // catalog the owner currently holds.
        try { await owner.ReloadCatalogAsync(); } catch (Exception e) { owner.Notify(e.Message); }
        Render();
    }

    /// <summary>Runs a catalog mutation, reloads, and raises a notice either way.</summary>
    protected async Task Change(Func<Task> change, string? done, string failure)
    {
        try
        {
            await change();
            await owner.ReloadCatalogAsync();
            // Passing null for done makes success silent, while the error path always raises a
            // notice.
            if (done is not null) owner.Notify(done, NoticeKind.Success);
        }
        catch (Exception e)
        {
            // An exception with an empty message falls back to the caller's failure text.
            owner.Notify(e.Message.Length > 0 ? e.Message : failure);
        }
        // Render runs after both success and failure, so the page always reflects the latest
        // reload attempt.
        Render();
    }

    protected void ShowEmpty(string icon, string title, string text)
    {
        var stack = Ui.Stack(8, Ui.Classed(Ui.Icon(icon, "secondary"), "large"),
            Ui.Text(title, "bodyLarge"), Ui.Wrapped(text, "secondary"));
        foreach (var child in stack.Children) child.HorizontalAlignment = HorizontalAlignment.Center;
        ((TextBlock)stack.Children[2]).TextAlignment = TextAlignment.Center;
        stack.MaxWidth = 420;
        stack.Margin = new Thickness(0, 60);
        body.Content = stack;
    }

    protected void ShowTable(string columns, string[] headings,
        IEnumerable<(Control[] cells, MenuFlyout? menu, Func<Task>? open)> items)
    {
        var table = new StackPanel();
        // The extra Auto column holds the More button in the header and in each row, so callers
        // must pass one column definition per heading and per cell.
        var definitions = columns + ",Auto";
        const double spacing = 12;
        var header = Ui.Columns(definitions, spacing,
            [.. headings.Select((h, i) =>
            {
                var label = Ui.Text(h, "caption", "medium", "secondary");
                // The pattern binds tighter than &&, so this reads i > 0 && (h is "Tracked" or
                // "Tasks"): those headings are right-aligned unless they are in the first column.
                return i > 0 && h is "Tracked" or "Tasks" ? Right(label) : label;
            }),
             new Border { Width = 24 }])!;           // Room for each row's More button.
        header.Margin = new Thickness(16, 0, 10, 6);

        var first = true;
        foreach (var (cells, menu, open) in items)
        {
            // Dividers go only between rows, never above the first.
            if (!first) table.Children.Add(Ui.Margin(Ui.Divider(), 16, 0, 0, 0));
            first = false;
            // The More button is always created but hidden when the row has no menu.
            var more = Ui.Spoken(Ui.Tip(Ui.Classed(
                new Button { Content = Ui.Icon("IconMoreHorizontal"), Flyout = menu, IsVisible = menu is not null },
                "icon", "small", "reveal"), "More"), "More options");
            var row = Ui.Classed(new Border { Child = Ui.Columns(definitions, spacing, [.. cells, more])! },
                "listRow");
            // The hand cursor marks rows that open on double-tap.
            row.Cursor = new Cursor(open is not null ? StandardCursorType.Hand : StandardCursorType.Arrow);
            // The context menu gets its own copy of the flyout instead of sharing the More
            // button's instance.
            if (menu is not null) row.ContextFlyout = Copy(menu);
            if (open is not null) row.DoubleTapped += async (_, _) => await open();
            table.Children.Add(row);
        }
        var card = Ui.Card(table, "flush");
        card.ClipToBounds = true;
        body.Content = Ui.Stack(0, header, card);
    }

    /// <summary>Copies a flyout's items into a fresh one, so the More button and the right-click
    /// menu don't share (and contend over) a single flyout instance.</summary>
    private static MenuFlyout Copy(MenuFlyout source)
    {
        var flyout = new MenuFlyout();
        foreach (var entry in source.Items)
        {
            // Any entry that is not a MenuItem is copied as a separator.
            if (entry is MenuItem item)
            {
                var copy = new MenuItem { Header = item.Header, IsEnabled = item.IsEnabled };
                // The icon is rebuilt from the name that Item stored in Tag, so items without a
                // string Tag get no icon.
                if (item.Tag is string icon) copy.Icon = Ui.Icon(icon);
                // Clicking the copy raises Click on the original item, so the action attached by
                // Item runs once per click.
                copy.Click += (_, _) => item.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
                flyout.Items.Add(copy);
            }
            else flyout.Items.Add(new Separator());
        }
        return flyout;
    }

    protected static MenuItem Item(string header, string icon, Func<Task> action, bool enabled = true)
    {
        var item = new MenuItem { Header = header, Icon = Ui.Icon(icon), IsEnabled = enabled };
        item.Tag = icon;
        item.Click += async (_, _) => await action();
        return item;
    }

    protected static Control Right(TextBlock text)
    {
        text.HorizontalAlignment = HorizontalAlignment.Right;
        text.VerticalAlignment = VerticalAlignment.Center;
        return text;
    }

    protected Task<string?> AskName(string title, string placeholder, string saveLabel, string current = "")
        => NameSheet.Ask(owner, title, placeholder, saveLabel, current);
}
