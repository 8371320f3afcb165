/*
 * Translates the numeric barcode data type that comes with scan data into a readable symbology
 * name, using one fixed lookup table. The table is built once, when the class is first used, and
 * is only read after that. RSMScannerBarcodeDataArgs.DataTypeString calls GetDataType with its
 * stored type, including -2 for image events.
 */
using System.Collections.Generic;

namespace NGScannerCommunication
{
    public static class BarcodeDataTypes
    {
        /// <summary>
        /// Keys are the reported type ids and must stay unique, because the collection initializer
        /// calls Add. A repeated id would throw while the static field is initialised and make the
        /// class unusable. The ids are sparse, with gaps such as 42, 43 and 47. The two negative
        /// ids are not symbologies: -2 is the type RSMScannerBarcodeDataArgs gives to image events,
        /// and -1 is labelled HID Data.
        /// </summary>
        private static Dictionary<int, string> dataTypes = new Dictionary<int, string>
        {
          {-2, "IMAGE"},
          {-1, "HID Data"},
          {1, "Code 39"},
          {2, "Codabar"},
          {3, "Code 128"},
          {4, "Discrete (Standard) 2 of 5"},
          {5, "IATA"},
          {6, "Interleaved 2 of 5"},
          {7, "Code 93"},
          {8, "UPC-A"},
          {9, "UPC-E0"},
          {10, "EAN-8"},
          {11, "EAN-13"},
          {12, "Code 11"},
          {13, "Code 49"},
          {14, "MSI"},
          {15, "EAN-128"},
          {16, "UPC-E1"},
          {17, "PDF-417"},
          {18, "Code 16K"},
          {19, "Code 39 Full ASCII"},
          {20, "UPC-D"},
          {21, "Code 39 Trioptic"},
          {22, "Bookland"},
          {23, "Coupon Code"},
          {24, "NW-7"},
          {25, "ISBT-128"},
          {26, "Micro PDF"},
          {27, "DataMatrix"},
          {28, "QR Code"},
          {29, "Micro PDF CCA"},
          {30, "PostNet US"},
          {31, "Planet Code"},
          {32, "Code 32"},
          {33, "ISBT-128 Con"},
          {34, "Japan Postal"},
          {35, "Australian Postal"},
          {36, "Dutch Postal"},
          {37, "MaxiCode"},
          {38, "Canadian Postal"},
          {39, "UK Postal"},
          {40, "Macro PDF"},
          {41, "Macro QR Code"},
          {44, "Micro QR Code"},
          {45, "Aztec"},
          {46, "Aztec Rune"},
          {48, "GS1 Databar-14"},
          {49, "GS1 Databar-Limited"},
          {50, "GS1 Databar-Expanded"},
          {52, "4 State US"},
          {53, "4 State US4"},
          {54, "ISSN"},
          {55, "Scanlet"},
          {57, "Matrix 2 of 5"},
          {72, "UPC-A + 2 Supplemental"},
          {73, "UPC-E0 + 2 Supplemental"},
          {74, "EAN-8 + 2 Supplemental"},
          {75, "EAN-13 + 2 Supplemental"},
          {80, "UPC-E1 + 2 Supplemental"},
          {81, "CCA EAN-128"},
          {82, "CCA EAN-13"},
          {83, "CCA EAN-8"},
          {84, "CCA RSS Expanded"},
          {85, "CCA RSS Limited"},
          {86, "CCA RSS-14"},
          {87, "CCA UPC-A"},
          {88, "CCA UPC-E"},
          {89, "CCC EAN-128"},
          {90, "TLC-39"},
          {97, "CCB EAN-128"},
          {98, "CCB EAN-13"},
          {99, "CCB EAN-8"},
          {100, "CCB RSS Expanded"},
          {101, "CCB RSS Limited"},
          {102, "CCB RSS-14"},
          {103, "CCB UPC-A"},
          {104, "CCB UPC-E"},
          {105, "Signature Capture"},
          {114, "Chinese 2 of 5"},
          {115, "Korean 3 of 5"},
          {117, "Code Z"},
          {136, "UPC-A + 5 supplemental"},
          {137, "UPC-E0 + 5 supplemental"},
          {138, "EAN-8 + 5 supplemental"},
          {139, "EAN-13 + 5 supplemental"},
          {144, "UPC-E1 + 5 Supplemental"},
          {153, "Other Composite"},
          {154, "Macro Micro PDF"},
          {160, "OCRB"},
          {161, "OCR"},
          {177, "Parsed DL"},
          {178, "Parsed UID"},
          {179, "Parsed NDC"},
          {180, "GS1 Databar Coupon"},
          {183, "Han Xin Code"},
          {224, "RFID Raw"},
          {225, "RFID URI"}
        };

        /// <summary>
        /// Looks the id up with TryGetValue, so an unknown id never throws and yields an empty
        /// string instead. For example, 28 gives "QR Code", while 42, which falls in a gap, gives
        /// "". Callers that display the name should expect the empty case.
        /// </summary>
        public static string GetDataType(int dataTypeId)
        {
            string sReturn;
            if (dataTypes.TryGetValue(dataTypeId, out sReturn))
                return sReturn;
            else
                return string.Empty;
        }
    }
}
