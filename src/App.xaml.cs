using Dashboard.Shared.DataHandler;
using Dashboard.Shared.Services;
using System.Windows;

namespace Dashboard.Shared
{
    /// <summary>
    /// App.xaml is a Page, not an ApplicationDefinition: Program.cs supplies Main, so the main
    /// window is shown here instead of through StartupUri.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Creates the database folder and tables; throws when that fails.
            new SqliteDataHandler();

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            BluetoothService.Instance.Dispose();
            base.OnExit(e);
        }
    }
}
