/*
 * Writes diagnostic lines to a log file when a registry value under the local machine hive enables
 * it. The single instance reads its settings once, in its constructor, through SetLogingParams,
 * which also opens the file; the settings cannot change afterwards. Log(level, obj) filters by the
 * configured level and passes on to Log(obj), which formats and writes. The two list overloads
 * build a bracketed summary of scanners or models before writing it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Microsoft.Win32;

using NGSolutionGlobals;

namespace NGScannerCommunication
{
    internal class Logger //singleton pattern
    {
        private static String LOG_DIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\123Scan2\\Logs";

        private static String DEFAULT_LOG_FILEPATH = LOG_DIR + "\\ScnrComm.log";

        private const String LOGING_REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Debug\NGScannerCommunication.dll";
        private const String LOGING_REGISTRY_VALUE = "level";
        private const String LOGING_REGISTRY_FILEPATH = "filepath";

        private static Logger instance = null;
        private static object syncObj = new object();

        private readonly bool loging;
        private readonly int loglevel;

        private readonly StreamWriter logfileWriter;

        /// <summary>
        /// Creation happens under syncObj so that concurrent first calls get one instance. An
        /// exception from the constructor leaves instance null and reaches the caller.
        /// </summary>
        internal static Logger Instance()
        {
            lock (syncObj)
            {
                if (instance == null)
                {
                    instance = new Logger();
                }
            }
            return instance;
        }

        private Logger()
        {
            SetLogingParams(out loglevel, out logfileWriter, out loging);
        }

        /// <summary>
        /// Returns false, with logging off, when the level value is missing or not an integer. A
        /// level of 0 or less returns true but leaves logging off.
        /// </summary>
        internal bool SetLogingParams(out int level, out StreamWriter writer, out bool enableLoging)
        {
            level = 0;
            String filepath = String.Empty;
            writer = null;
            enableLoging = false;

            Object result = Registry.GetValue(LOGING_REGISTRY_KEY, LOGING_REGISTRY_VALUE, null);
            if (result == null)
            {
                return false;
            }
            // A string value and a DWORD value both give their number here.
            if (!Int32.TryParse(result.ToString(), out level))
            {
                return false;
            }
            if (level > 0)
            {
                enableLoging = true;
            }

            if (enableLoging)
            {
                result = Registry.GetValue(LOGING_REGISTRY_KEY, LOGING_REGISTRY_FILEPATH, null);
                if (result != null)
                {
                    filepath = ((String)result).Trim();
                }
                // Only the default location gets its directory created. A configured path must
                // point into a folder that already exists; otherwise CreateText fails and the
                // writer stays null.
                if (filepath == String.Empty)
                {
                    filepath = DEFAULT_LOG_FILEPATH;
                    DirectoryInfo log_dir = new DirectoryInfo(LOG_DIR);
                    if (!log_dir.Exists)
                    {
                        log_dir.Create();
                    }
                }
                // The previous log is kept as a single .bak copy, replacing any older one, because
                // CreateText below truncates the file. Exceptions from Delete or Copy are not
                // caught and propagate out of the constructor.
                if (File.Exists(filepath))
                {
                    String filebakpath = filepath + ".bak";
                    if (File.Exists(filebakpath))
                    {
                        File.Delete(filebakpath);
                    }
                    File.Copy(filepath, filebakpath);
                }
                try
                {
                    writer = File.CreateText(filepath);
                }
                catch (Exception)
                {
                    writer = null;
                }
            }

            return true;
        }

        internal void Log(int level, object obj)
        {
            // Lower numbers are more important: with a configured level of 2, calls at levels 1
            // and 2 are written and level 3 is dropped.
            if (level <= loglevel)
            {
                Log(obj);
            }
        }

        internal void Log(object obj)
        {
            // Writes nothing while logging is off, when the file could not be opened, or for a
            // null object. Each entry starts with a line break, then the date and time, then the
            // object's ToString text. It is flushed at once, so it reaches the file before the
            // next call.
            if ((loging) && (logfileWriter != null))
            {
                if (obj != null)
                {
                    logfileWriter.WriteLine(" ");
                    logfileWriter.Write(DateTime.Now.ToShortDateString());
                    logfileWriter.Write(" ");
                    logfileWriter.Write(DateTime.Now.ToLongTimeString());
                    logfileWriter.Write(" -> ");
                    logfileWriter.Write(obj);
                    logfileWriter.Flush();
                }
            }
        }

        /// <summary>
        /// Not filtered by level. Builds, for example, "name  scanners = [(M1, S1)(M2, S2)]" from
        /// each scanner's model and serial number; a null list gives "[]".
        /// </summary>
        internal void Log(string methodName, List<RSMScanner> scanners)
        {
            if (loging)
            {
                StringBuilder temp = new StringBuilder();
                temp.Append("[");
                string logString;
                if (scanners != null)
                {
                    foreach (RSMScanner scanner in scanners)
                    {
                        logString = string.Format("({0}, {1})", scanner.Model, scanner.SerialNumber);
                        temp.Append(logString);
                    }
                }
                temp.Append("]");

                logString = string.Format("{0}  scanners = {1}", methodName, temp.ToString());
                Log(logString);
            }
        }

        /// <summary>
        /// Same layout as the scanner overload, with only the model inside each pair of
        /// parentheses.
        /// </summary>
        internal void Log(string methodName, List<ScannerModel> scannerModels)
        {
            if (loging)
            {
                StringBuilder temp = new StringBuilder();
                temp.Append("[");
                string logString;
                if (scannerModels != null)
                {
                    foreach (ScannerModel scannerModel in scannerModels)
                    {
                        logString = string.Format("({0})", scannerModel.Model);
                        temp.Append(logString);
                    }
                }
                temp.Append("]");

                logString = string.Format("{0}  scanners = {1}", methodName, temp.ToString());
                Log(logString);
            }
        }
    }
}
