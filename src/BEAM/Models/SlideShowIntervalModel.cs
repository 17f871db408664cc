namespace BEAM.Models
{
    /// <summary>
    /// One choice of the slide show interval: the text shown and the interval in seconds.
    /// </summary>
    public class SlideShowIntervalModel
    {
        public string ItemText { get; set; }
        public int ItemValue { get; set; }
    }
}
