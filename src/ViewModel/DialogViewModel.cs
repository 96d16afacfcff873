namespace Dashboard.Shared.ViewModel
{
    /// <summary>
    /// The message that DialogHost shows; App.xaml holds its DataTemplate.
    /// </summary>
    public class DialogViewModel
    {
        public string Prompt { get; set; } = string.Empty;
    }
}
