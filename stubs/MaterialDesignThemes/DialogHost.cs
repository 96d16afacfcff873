// Stand-in for MaterialDesignThemes' DialogHost (the package is not served here): only the member
// the project calls. The WPF flavour shows the content in a modal window on the app's dispatcher;
// the net10.0 flavour writes it to the console.
namespace MaterialDesignThemes.Wpf
{
    public static class DialogHost
    {
        public static Task<object?> Show(object content, object dialogIdentifier)
        {
#if WINDOWS
            var app = System.Windows.Application.Current;
            if (app == null)
                return Task.FromResult<object?>(null);

            return app.Dispatcher.InvokeAsync<object?>(() =>
            {
                var window = new System.Windows.Window
                {
                    Content = content,
                    Owner = app.MainWindow,
                    SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
                };
                return window.ShowDialog();
            }).Task;
#else
            Console.WriteLine($"[DialogHost {dialogIdentifier}] {(content as Dashboard.Shared.ViewModel.DialogViewModel)?.Prompt ?? content}");
            return Task.FromResult<object?>(null);
#endif
        }
    }
}
