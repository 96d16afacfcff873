/*
 * Code-behind for a line plot view: the constructor loads the XAML-declared layout, and the
 * selection and check-box handlers here leave all behaviour to the markup and its bindings.
 */
using Dashboard.Shared.Models;
using Dashboard.Shared.ViewModel;
using LiveChartsCore.SkiaSharpView.WPF;
using System.Windows;
using System.Windows.Controls;

namespace Dashboard.Shared.Views.Navs
{
    /// <summary>
    /// Interaction logic for LinePlotView.xaml
    /// </summary>
    public partial class LinePlotView : System.Windows.Controls.UserControl
    {
        public LinePlotView()
        {
            InitializeComponent();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void ComboBox_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {

        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
