namespace Dashboard.Shared.Models
{
    /// <summary>
    /// One logged reading of the TemperatureData table.
    /// </summary>
    public class GraphDataModel
    {
        public string FoilID { get; set; } = string.Empty;
        public string SensorName { get; set; } = string.Empty;
        public double Temperature { get; set; }
        public DateTime DateTimeInsert { get; set; }
    }
}
