namespace Dashboard.Shared.Models
{
    /// <summary>
    /// One row of the Sensor table.
    /// </summary>
    public class SensorBase
    {
        public int DbId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int SensorNumber { get; set; }
    }
}
