namespace NGSolutionGlobals
{
    /// <summary>
    /// The configuration plug-in of a scanner model and firmware.
    /// </summary>
    public class ScannerPlugIn
    {
        /// <summary>
        /// Attributes sent to the scanner in one batch; 0 lets the configuration file decide.
        /// </summary>
        public int RSMAttributeBatchSize { get; set; }
    }
}
