/*
 * Holds per-model command codes for scanner LED and beeper actions, with one public table per
 * action, each keyed by model string. A caller picks the table for the wanted action and looks up
 * the scanner's model. The tables are independent, so a model present in one may be missing from
 * another, and the same action can have different codes on different models.
 */
using System.Collections.Generic;

namespace NGScannerCommunication
{
   public static class LEDCodeMap
   {
       /// <summary>
       /// The fields are public and not readonly, so any caller can replace or edit a table, and
       /// every other user sees the change. For a model absent from a table, the indexer throws
       /// KeyNotFoundException while TryGetValue returns false. This table lists one more model
       /// than GreenLEDOn, so that model has an off code here but no on code.
       /// </summary>
       public static Dictionary<string, int> GreenLEDOff = new Dictionary<string, int>
            {
                {"LS3578", 34},
                {"DS3578", 34},
                {"CR0078-SC", 34},
                {"CR0078-PC", 34},
                {"STB3578-C0", 34},
                {"FLB3578-C0", 34},
                {"STB3578-CF", 34},
                {"FLB3578-CF", 34}

            };

       public static Dictionary<string, int> GreenLEDOn = new Dictionary<string, int>
            {
                {"LS3578", 33},
                {"DS3578", 33},
                {"CR0078-PC", 33},
                {"STB3578-C0", 33},
                {"FLB3578-C0", 33},
                {"STB3578-CF", 33},
                {"FLB3578-CF", 33}
            };


       public static Dictionary<string, int> RedLEDOn = new Dictionary<string, int>
            {
                {"LS3578", 37},
                {"DS3578", 37},
                {"CR0078-PC", 37},
                {"STB3578-C0", 37},
                {"FLB3578-C0", 37},
                {"STB3578-CF", 37},
                {"FLB3578-CF", 37}
            };

       public static Dictionary<string, int> RedLEDOff = new Dictionary<string, int>
            {
                {"LS3578", 38},
                {"DS3578", 38},
                {"CR0078-PC", 38},
                {"STB3578-C0", 38},
                {"FLB3578-C0", 38},
                {"STB3578-CF", 38},
                {"FLB3578-CF", 38}
            };

       /// <summary>
       /// Codes differ by model within this table: two models use 76 and the rest use 46. The code
       /// must therefore come from the scanner's own entry.
       /// </summary>
       public static Dictionary<string, int> ShortLowHighHighBeepWithGreenLED = new Dictionary<string, int>
            {
                {"LI4278", 76},
                {"DS6878", 76},
                {"LS3578", 46},
                {"DS3578", 46},
                {"CR0078-PC", 46},
                {"STB3578-C0", 46},
                {"FLB3578-C0", 46},
                {"STB3578-CF", 46},
                {"FLB3578-CF", 46}
            };

       public static Dictionary<string, int> HighMedLowHighMedLowBeeps = new Dictionary<string, int>
            {
                {"LS3578", 59},
                {"DS3578", 59},
                {"STB3578-C0", 59},
                {"FLB3578-C0", 59},
                {"STB3578-CF", 59},
                {"FLB3578-CF", 59}
            };

       /// <summary>
       /// Each model has its own code for this action (101, 72 or 94). For some models the
       /// blink-off code is shared between the red and green tables, where 70 appears in both.
       /// </summary>
       public static Dictionary<string, int> RedLEDBlinkVeryFast = new Dictionary<string, int>
            {
                {"LS4278", 101},
                {"LS3578", 72},
                {"DS3578", 72},
                {"CR0078-PC", 94},
                {"STB3578-CF", 94},
                {"FLB3578-CF", 94}
            };

       public static Dictionary<string, int> RedLEDBlinkSlow = new Dictionary<string, int>
            {
                {"LS4278", 104},
                {"LS3578", 75},
                {"DS3578", 75},
                {"CR0078-PC", 92},
                {"STB3578-CF", 92},
                {"FLB3578-CF", 92}
            };

       public static Dictionary<string, int> RedLEDBlinkOff = new Dictionary<string, int>
            {
                {"LS4278", 106},
                {"LS3578", 77},
                {"DS3578", 77},
                {"CR0078-PC", 70},
                {"STB3578-CF", 70},
                {"FLB3578-CF", 70}
            };

       public static Dictionary<string, int> GreenLEDBlinkVeryFast = new Dictionary<string, int>
            {
                {"LS4278", 107},
                {"LS3578", 78},
                {"DS3578", 78},
                {"CR0078-PC", 90},
                {"STB3578-CF", 90},
                {"FLB3578-CF", 90}
            };

       public static Dictionary<string, int> GreenLEDBlinkFast = new Dictionary<string, int>
            {
                {"LS4278", 108},
                {"LS3578", 79},
                {"DS3578", 79},
                {"CR0078-PC", 91},
                {"STB3578-CF", 91},
                {"FLB3578-CF", 91}
            };

       public static Dictionary<string, int> GreenLEDBlinkOff = new Dictionary<string, int>
            {
                {"LS4278", 112},
                {"LS3578", 83},
                {"DS3578", 83},
                {"CR0078-PC", 70},
                {"STB3578-CF", 70},
                {"FLB3578-CF", 70}
            };
   }
}
