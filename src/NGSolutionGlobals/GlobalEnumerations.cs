namespace NGSolutionGlobals
{
    /// <summary>
    /// Enumerations shared by the configuration program and the scanner communication library.
    /// </summary>
    public static class GlobalEnumerations
    {
        /// <summary>
        /// The host mode a USB scanner talks in: HID keyboard, OPOS, or SNAPI for barcodes or images.
        /// </summary>
        public enum ScannerCommunicationMode
        {
            DATA_USB_HID,
            DATA_USB_OPOS,
            DATA_USB_SNAPI,
            IMAGE_USB_SNAPI
        }

        /// <summary>
        /// The formats of an image captured by a scanner.
        /// </summary>
        public enum ImageTypes
        {
            BMP,
            TIFF,
            JPEG
        }

        /// <summary>
        /// The kinds of defaults a scanner can be reset to.
        /// </summary>
        public enum SetDefaultsTypes
        {
        }

        /// <summary>
        /// The states the caller's data keeps for a scanner while the library works on it.
        /// </summary>
        public enum RSMScannerStates
        {
            Ready,
            APPL_UPDATE,
            ConfigFault
        }

        /// <summary>
        /// Scanner features whose safety is checked before a host mode or update path is used.
        /// </summary>
        public enum ScannerFeatures
        {
            INDUSTRIAL_MODE,
            RETAIL_MODE,
            SNAPI_MODE,
            UPDATE_VIA_SNAPI
        }
    }
}
