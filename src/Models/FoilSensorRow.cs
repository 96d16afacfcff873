namespace Dashboard.Shared.Models
{
    /// <summary>
    /// One reading of a foil, as the foil-wide queries return it.
    /// </summary>
    public class FoilSensorRow
    {
        public DateTime DateTimeInsert { get; set; }
        public string SensorName { get; set; } = string.Empty;
        public double Temperature { get; set; }
    }
}
