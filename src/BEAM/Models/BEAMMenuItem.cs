namespace BEAM.Models
{
    /// <summary>
    /// One line of the device console menu, such as "3.Enter DSN": the number before the dot
    /// and the name after it.
    /// </summary>
    public class BEAMMenuItem
    {
        public string ItemNumber { get; set; }
        public string ItemName { get; set; }
    }
}
