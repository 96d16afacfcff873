// Stand-in for LiveChartsCore.SkiaSharpView.WPF's CartesianChart (that package is not served here):
// a WPF control with Series, XAxes and YAxes that draws them through LiveChartsCore.SkiaSharpView's
// SKCartesianChart into a PNG image whenever one of them or the control's size changes. No
// interaction, tooltips or animation. WPF flavour only.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class CartesianChart : UserControl
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

        public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
            nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

        public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
            nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

        private readonly SKCartesianChart chart = new();
        private readonly Image image = new();

        public CartesianChart()
        {
            Content = image;
            SizeChanged += (_, _) => Redraw();
        }

        public IEnumerable<ISeries>? Series
        {
            get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public IEnumerable<ICartesianAxis>? XAxes
        {
            get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty);
            set => SetValue(XAxesProperty, value);
        }

        public IEnumerable<ICartesianAxis>? YAxes
        {
            get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty);
            set => SetValue(YAxesProperty, value);
        }

        private static void OnChartPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((CartesianChart)d).Redraw();

        private void Redraw()
        {
            int width = (int)ActualWidth;
            int height = (int)ActualHeight;
            if (width <= 0 || height <= 0)
                return;

            chart.Width = width;
            chart.Height = height;
            chart.Series = Series ?? [];
            // Null axes leave the chart's default axis in place.
            if (XAxes != null)
                chart.XAxes = XAxes;
            if (YAxes != null)
                chart.YAxes = YAxes;

            using var png = new MemoryStream();
            chart.SaveImage(png, SKEncodedImageFormat.Png, 100);
            png.Position = 0;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream now, so it can be disposed right after.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = png;
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
        }
    }
}
