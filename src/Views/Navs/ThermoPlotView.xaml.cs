/*
 * Code-behind for a view whose constructor only loads its XAML-declared layout; no logic is added
 * in code.
 */
using Dashboard.Shared.Models;
using Dashboard.Shared.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Dashboard.Shared.Views.Navs
{
    /// <summary>
    /// Interaction logic for ThermoPlotView.xaml
    /// </summary>
    public partial class ThermoPlotView : System.Windows.Controls.UserControl
    {
        public ThermoPlotView()
        {
            InitializeComponent();
        }
    }
}
