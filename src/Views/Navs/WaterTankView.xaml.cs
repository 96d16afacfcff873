/*
 * Draws one horizontal band per sensor of a WaterTankViewModel, rebuilding the whole grid in code
 * each time the view model raises UpdateView. The model is picked up both on Loaded and when
 * DataContext changes, each time detaching before reattaching so there is only one handler, and
 * Unloaded detaches it. Each band shows a badge with the short sensor name, the reading or a
 * placeholder, a limit warning when exceeded, and a MAX or MIN tag, while the card height steps up
 * with the sensor count.
 */
using Dashboard.Shared.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dashboard.Shared.Views.Navs
{
    /// <summary>
    /// Interaction logic for WaterTankView.xaml
    /// </summary>
    public partial class WaterTankView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Cached view model whose UpdateView event drives redraws; it is null while no suitable
        /// DataContext is set or after unload, which turns updateTank into a no-op.
        /// </summary>
        WaterTankViewModel? waterTankViewModel;

        public WaterTankView()
        {
            InitializeComponent();
            // Both Loaded and DataContextChanged attach the handler, because the context may be
            // set before or after the control enters the tree.
            Loaded += WaterTankView_Loaded;
            Unloaded += WaterTankView_Unloaded;
            DataContextChanged += WaterTankView_DataContextChanged;
        }

        private void WaterTankView_Loaded(object sender, RoutedEventArgs e)
        {
            waterTankViewModel = DataContext as WaterTankViewModel;
            if (waterTankViewModel == null)
                return;

            // Removing first makes the subscription idempotent, so a Loaded after
            // DataContextChanged has already subscribed still leaves exactly one handler attached.
            waterTankViewModel.UpdateView -= updateTank;
            waterTankViewModel.UpdateView += updateTank;
            updateTank();
        }

        private void WaterTankView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (waterTankViewModel != null)
            {
                waterTankViewModel.UpdateView -= updateTank;
            }

            waterTankViewModel = null;
        }

        /// <summary>
        /// Rebuilds every row from scratch instead of updating existing elements, so it has to run
        /// on the UI thread; a null Sensors list leaves the previous content untouched.
        /// </summary>
        private void updateTank()
        {
            if (waterTankViewModel?.Sensors == null)
                return;

            // Children and row definitions are both cleared so row indices restart at 0 and no
            // rows from a longer previous list remain.
            containerGrid.Children.Clear();
            containerGrid.RowDefinitions.Clear();

            int sensorCount = waterTankViewModel.Sensors.Count;

            if (sensorCount == 0)
            {
                // With no sensors, a single centred message replaces the rows at a fixed card
                // height, and the method returns before any rows are defined.
                mainCardContainer.Height = 520;
                var emptyText = new TextBlock
                {
                    Text = "No sensor data available",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(180, 187, 199)),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold
                };
                containerGrid.Children.Add(emptyText);
                return;
            }

            // Card height grows in steps with the sensor count: 8 sensors give 600, 15 give 700
            // and 25 give 900, while exactly 10 or 20 fall into the lower band.
            if (sensorCount > 20)
            {
                mainCardContainer.Height = 900;
            }
            else if (sensorCount > 10)
            {
                mainCardContainer.Height = 700;
            }
            else
            {
                mainCardContainer.Height = 600;
            }

            // Create rows for each sensor (distribute evenly)
            int rowIndex = 0;
            foreach (var sensor in waterTankViewModel.Sensors)
            {
                // Exceeded drives every colour choice below, and the threshold value is shown only
                // when exceeded is true.
                bool exceeded = waterTankViewModel.IsThresholdExceeded(sensor);
                double threshold = waterTankViewModel.GetThreshold(sensor.Name);
                string displayName = waterTankViewModel.GetDisplayName(sensor);

                // Each sensor gets an equal star-sized row, so 12 sensors each take a twelfth of
                // the grid's height.
                containerGrid.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(1, GridUnitType.Star)
                });

                var rowCell = new Grid();

                // The divider thickens from 1 to 2 and turns red when the limit is exceeded; its
                // bottom margin of 1 keeps it just above the row edge.
                var divider = new Border
                {
                    Height = exceeded ? 2 : 1,
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 1),
                    Background = exceeded
                        ? new SolidColorBrush(Color.FromRgb(239, 83, 80))
                        : new SolidColorBrush(Color.FromArgb(80, 255, 255, 255))
                };
                rowCell.Children.Add(divider);

                var badge = new Border
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 6),
                    Padding = new Thickness(9, 4, 9, 4),
                    Background = exceeded
                        ? new SolidColorBrush(Color.FromArgb(215, 80, 25, 25))
                        : new SolidColorBrush(Color.FromArgb(150, 18, 24, 35)),
                    BorderBrush = exceeded
                        ? new SolidColorBrush(Color.FromRgb(239, 83, 80))
                        : new SolidColorBrush(Color.FromArgb(45, 255, 255, 255)),
                    BorderThickness = exceeded ? new Thickness(2) : new Thickness(1),
                    CornerRadius = new CornerRadius(7)
                };

                var infoStack = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                // The label passes through GetShortSensorName, so a display name such as "Sensor
                // 4" is shown as "S4".
                var sensorLabel = new TextBlock
                {
                    Text = GetShortSensorName(displayName),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = exceeded
                        ? new SolidColorBrush(Color.FromRgb(255, 190, 190))
                        : Brushes.White,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                var statusDot = new Border
                {
                    Width = 5,
                    Height = 5,
                    Margin = new Thickness(7, 0, 7, 0),
                    Background = exceeded
                        ? new SolidColorBrush(Color.FromRgb(239, 83, 80))
                        : Brushes.White,
                    CornerRadius = new CornerRadius(3),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                // An invalid reading shows "-- °C" in grey whatever exceeded says; only a finite
                // reading chooses between the light red and white foregrounds, and F1 rounds
                // 21.456 to 21.5.
                var value = new TextBlock
                {
                    Text = IsValidTemperature(sensor.Temperature)
                        ? $"{sensor.Temperature:F1} °C"
                        : "-- °C",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = !IsValidTemperature(sensor.Temperature)
                        ? new SolidColorBrush(Color.FromRgb(170, 177, 190))
                        : exceeded
                            ? new SolidColorBrush(Color.FromRgb(255, 150, 150))
                            : Brushes.White,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                infoStack.Children.Add(sensorLabel);
                infoStack.Children.Add(statusDot);
                infoStack.Children.Add(value);

                if (exceeded)
                {
                    var thresholdLabel = new TextBlock
                    {
                        Text = $"⚠  Limit {threshold:F1} °C",
                        Margin = new Thickness(8, 0, 0, 0),
                        FontSize = 9,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(255, 170, 170)),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    infoStack.Children.Add(thresholdLabel);
                }

                if (IsValidTemperature(sensor.Temperature))
                {
                    string? markerText = null;
                    // Extremes are matched within a 0.0001 tolerance instead of by exact equality,
                    // and because MAX is checked first, a reading that matches both extremes is
                    // tagged MAX only.
                    if (waterTankViewModel.MaxTemperature.HasValue &&
                        Math.Abs(sensor.Temperature - waterTankViewModel.MaxTemperature.Value) < 0.0001)
                    {
                        markerText = "MAX";
                    }
                    else if (waterTankViewModel.MinTemperature.HasValue &&
                             Math.Abs(sensor.Temperature - waterTankViewModel.MinTemperature.Value) < 0.0001)
                    {
                        markerText = "MIN";
                    }

                    if (markerText != null)
                    {
                        var markerBadge = new Border
                        {
                            Margin = new Thickness(8, 0, 0, 0),
                            Padding = new Thickness(5, 1, 5, 1),
                            Background = exceeded
                                ? new SolidColorBrush(Color.FromArgb(90, 239, 83, 80))
                                : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                            CornerRadius = new CornerRadius(4),
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                            Child = new TextBlock
                            {
                                Text = markerText,
                                FontSize = 8,
                                FontWeight = FontWeights.Bold,
                                Foreground = exceeded
                                    ? new SolidColorBrush(Color.FromRgb(255, 190, 190))
                                    : new SolidColorBrush(Color.FromRgb(215, 220, 230))
                            }
                        };

                        infoStack.Children.Add(markerBadge);
                    }
                }

                badge.Child = infoStack;

                rowCell.Children.Add(badge);

                // The row index follows the enumeration order of Sensors, so the first sensor in
                // the collection is drawn in the top row.
                Grid.SetRow(rowCell, rowIndex);
                containerGrid.Children.Add(rowCell);

                rowIndex++;
            }
        }

        /// <summary>
        /// Detaches from the outgoing model before switching, so a replaced view model stops
        /// redrawing this view; a new context of another type leaves no model and keeps the current
        /// rows.
        /// </summary>
        private void WaterTankView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is WaterTankViewModel oldVm)
            {
                oldVm.UpdateView -= updateTank;
            }

            waterTankViewModel = e.NewValue as WaterTankViewModel;
            if (waterTankViewModel == null)
                return;

            waterTankViewModel.UpdateView -= updateTank;
            waterTankViewModel.UpdateView += updateTank;
            updateTank();
        }

        /// <summary>
        /// Returns "Sensor" for null, empty or blank names, and otherwise replaces every "Sensor "
        /// with "S", so "Sensor 12" becomes "S12" and names without that text pass through
        /// unchanged.
        /// </summary>
        private static string GetShortSensorName(string sensorName)
        {
            if (string.IsNullOrWhiteSpace(sensorName))
                return "Sensor";

            return sensorName.Replace("Sensor ", "S");
        }

        /// <summary>
        /// A reading is valid only when it is finite; NaN and both infinities count as missing
        /// data.
        /// </summary>
        private static bool IsValidTemperature(double temperature)
        {
            return !double.IsNaN(temperature) && !double.IsInfinity(temperature);
        }
    }
}
