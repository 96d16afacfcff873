/*
 * Shows either a wide or a compact sensor layout depending on the host window's width, and tracks
 * the window's SizeChanged event only while the view is loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dashboard.Shared.Views.Navs;

public partial class OverviewView : System.Windows.Controls.UserControl
{
    // Below this window width the sensors are stacked in the compact layout.
    private const double WideLayoutBreakpoint = 1500;

    private Window? _hostWindow;

    public OverviewView()
    {
        InitializeComponent();

        Loaded += OverviewView_Loaded;
        Unloaded += OverviewView_Unloaded;
    }

    private void OverviewView_Loaded(object sender, RoutedEventArgs e)
    {
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow != null)
        {
            // Removing the handler before adding it keeps a single subscription if Loaded fires
            // more than once.
            _hostWindow.SizeChanged -= HostWindow_SizeChanged;
            _hostWindow.SizeChanged += HostWindow_SizeChanged;
            // Applies the layout at once, since SizeChanged only reports later changes.
            UpdateSensorLayout(_hostWindow.ActualWidth);
        }
    }

    private void OverviewView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow != null)
        {
            _hostWindow.SizeChanged -= HostWindow_SizeChanged;
            _hostWindow = null;
        }
    }

    private void HostWindow_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        UpdateSensorLayout(e.NewSize.Width);
    }

    private void UpdateSensorLayout(double windowWidth)
    {
        // If either named layout is missing from the XAML, the method does nothing.
        if (FindName("WideSensorLayout") is not ItemsControl wideLayout
            || FindName("CompactSensorLayout") is not ItemsControl compactLayout)
            return;

        // The breakpoint counts as wide: a width of 1500 shows the wide layout, and 1499 shows the
        // compact one.
        bool wide = windowWidth >= WideLayoutBreakpoint;
        wideLayout.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        compactLayout.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
    }
}
