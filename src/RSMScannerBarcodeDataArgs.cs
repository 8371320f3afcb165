/*
 * Event payload for one scan result, which is either decoded barcode data or an image. The barcode
 * constructor keeps the label and raw data as hex text and also parses both into integer arrays
 * through processHexBuffer. The image constructor sets the data type to -2 and keeps the bitmap
 * and raw image data instead. IsImage tells the two cases apart, and DataTypeString turns the type
 * into a name through BarcodeDataTypes.
 */
using System;
using System.Windows.Media.Imaging;
using NGSolutionGlobals;
using System.Collections.Generic;

namespace NGScannerCommunication
{
    public class RSMScannerBarcodeDataArgs : EventArgs
    {
        private RSMScanner scanner;
        private DateTime timeStamp;
        private String protocol;

        private int dataType;
        private String dataLabel;
        private String rawData;

        private int[] dataLabelArray;
        private int[] rawDataArray;

        //only if image
        private BitmapSource image;
        private int imageFormat;
        private object rawImageData;
        private GlobalEnumerations.ImageTypes imageType;


        private bool isImage;

        public RSMScannerBarcodeDataArgs(RSMScanner scanner, int dataType, String dataLabel, String rawData, DateTime timeStamp, String protocol)
        {
            this.scanner = scanner;
            this.dataType = dataType;

            this.dataLabel = dataLabel;
            this.rawData = rawData;

            this.timeStamp = timeStamp;
            this.protocol = protocol;

            this.isImage = false;

            // Both strings must be non-null, because processHexBuffer calls Split on them and
            // would throw otherwise.
            dataLabelArray = processHexBuffer(this.dataLabel);
            rawDataArray = processHexBuffer(this.rawData);
        }

        public RSMScannerBarcodeDataArgs(RSMScanner scanner, BitmapSource image, int imageFormat, DateTime timeStamp, String protocol, object rawImageData, GlobalEnumerations.ImageTypes imageType)
        {
            this.scanner = scanner;
            this.timeStamp = timeStamp;
            // -2 is the id BarcodeDataTypes names IMAGE, so DataTypeString reports image events by
            // that name.
            this.dataType = -2;
            this.protocol = protocol;

            this.image = image;
            this.imageFormat = imageFormat;

            // Image events get one-element arrays holding 0 rather than null, so the arrays are
            // never null.
            this.dataLabelArray = new int[1];
            this.rawDataArray = new int[1];

            this.rawImageData = rawImageData;

            this.imageType = imageType;

            this.isImage = true;
        }

        /// <summary>
        /// Splits on single spaces and keeps each token of at least four characters whose text
        /// after the first two characters parses as hex; those first two characters are not
        /// checked. Example: "0x41 0x42 " gives [65, 66]. The empty token after the last space, a
        /// short token like "0x4" and unparsable tokens are skipped, so the result can be shorter
        /// than the token count, or empty. This matches the "0x" form HIDKBListener builds.
        /// </summary>
        internal int[] processHexBuffer(string hexBuffer)
        {
            List<int> temp = new List<int>();
            string[] dataBytes = hexBuffer.Split(' ');
            int testVal;
            foreach (string byte_str in dataBytes)
            {
                testVal = 0;
                if (byte_str.Length >= 4 && int.TryParse(byte_str.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out testVal))
                {
                    temp.Add(testVal);
                }
            }

            return temp.ToArray();
        }

        public DateTime TimeStamp
        {
            get
            {
                return timeStamp;
            }
        }
        public String Protocol
        {
            get
            {
                return protocol;
            }
        }

        public BitmapSource ImageData
        {
            get
            {
                return image;
            }
        }
        public int ImageFormat
        {
            get
            {
                return imageFormat;
            }
        }

        public Boolean IsImage
        {
            get
            {
                return isImage;
            }
        }


        public int DataType
        {
            get
            {
                return dataType;
            }
        }

        public String DataTypeString
        {
            get
            {
                return BarcodeDataTypes.GetDataType(dataType);
            }
        }

        public String DataLabel
        {
            get
            {
                return dataLabel;
            }
        }

        public int[] DataLabelArray
        {
            get
            {
                return dataLabelArray;
            }
        }

        public String RawData
        {
            get
            {
                return rawData;
            }
        }

        public int[] RawDataArray
        {
            get
            {
                return rawDataArray;
            }
        }

        public RSMScanner Scanner
        {
            get
            {
                return scanner;
            }
        }

        public Object RawImageData
        {
            get
            {
                return rawImageData;
            }
        }

        public GlobalEnumerations.ImageTypes ImageType
        {
            get
            {
                return imageType;
            }
        }

        /// <summary>
        /// Requires a non-null scanner, since it reads the scanner's Model and SerialNumber.
        /// </summary>
        public override string ToString()
        {
            string logString = string.Format("{0} = {1}, {2}", "RSMScannerBarcodeDataArgs", scanner.Model, scanner.SerialNumber);
            return logString;
        }
    }
}
