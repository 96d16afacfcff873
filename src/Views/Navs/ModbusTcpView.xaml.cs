/*
 * Code-behind for a view whose constructor only loads its XAML-declared layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dashboard.Shared.Views.Navs;

public partial class ModbusTcpView : System.Windows.Controls.UserControl
{
    public ModbusTcpView()
    {
        InitializeComponent();
    }
}
