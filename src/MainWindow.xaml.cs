using Dashboard.Shared.Services;
using Dashboard.Shared.ViewModel;
using System.Windows;

namespace Dashboard.Shared
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The view model is created here, on the UI thread, so it and the bridge capture the
        /// dispatcher's context for the service's events.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel(BluetoothService.Instance);
        }
    }
}
