namespace NGSolutionGlobals
{
    /// <summary>
    /// A scanner model and the family it belongs to.
    /// </summary>
    public class ScannerModel
    {
        public string Family { get; set; }

        public string Model { get; set; }
    }
}
