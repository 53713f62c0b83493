namespace Spindle.Windows.Views;

/// <summary>A page that loads what it shows after the shell puts it on screen.</summary>
public interface ILoadable
{
    Task LoadAsync();
}

/// <summary>A page that redraws when the window's state changes, and moves its running clocks each second.</summary>
public interface ILivePage
{
    void Refresh();
    /// <summary>
    /// Runs every second, separately from Refresh.
    /// </summary>
    void Tick();
}
