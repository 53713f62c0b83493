using Avalonia.Controls;

namespace Spindle.Windows.Views;

public sealed class CalendarView : UserControl
{
    public CalendarView(MainWindow owner)
    {
    }
}
