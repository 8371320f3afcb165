using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading;

using NGSolutionGlobals;
using SPCITrans;

namespace NGScannerCommunication
{
    #region Public interface

    /// <summary>
    /// Provides an interface to provide SPCI communication support for the NGSolution
    /// </summary>
    public class SPCIControl
    {
        #region Xml Element Names

        private const string ATTRIB_LIST_START_TAG = "<attrib_list>"; 
        private const string ATTRIB_LIST_END_TAG = "</attrib_list>"; 
        private const string ATTRIB_START_TAG = "<attribute>"; 
        private const string ATTRIB_END_TAG = "</attribute>"; 
        private const string ID_START_TAG = "<id>"; 
        private const string ID_END_TAG = "</id>"; 
        private const string VALUE_START_TAG = "<value>"; 
        private const string VALUE_END_TAG = "</value>"; 
        private const string TYPE_START_TAG = "<datatype>";
        private const string TYPE_END_TAG = "</datatype>";
        #endregion Xml Element Names

        #region Line breaks & indentations
        private const string CR = "\n";
        private const string CR_TAB = "\n\t";
        private const string CR_TAB_TAB = "\n\t\t";
        #endregion Line breaks & indentations

        //Xml element names to read from config file
        private const string ATTRIBUTE_LIST = "attrib_list";
        private const string ATTRIBUTE = "attribute";
        private const string ID = "id";
        private const string VALUE = "value";
        private const string DATATYPE = "datatype";
        private const string DATATYPE_BYTE = "B";
        private const string DATATYPE_WORD = "W";
        private const string DATATYPE_ARRAY = "A";
        private const string DATATYPE_FLAG = "F";
        private const string DATATYPE_STRING = "S";

        //Max param ID
        private static readonly int MAX_PARAM_ID = 1023;

        //Default Param ID group size
        public static readonly int DEFAULT_PARAM_RANGE_SIZE = 100;

        /// <summary>
        /// Guards both the singleton creation and every access to contextCollection, so open,
        /// release and lookup can run from different threads.
        /// </summary>
        private static object syncObj = new Object();
        private static SPCIControl instance;

        private SpciTrans spciTrans;
        private Dictionary<SPCIScanner, SerialCommContext> contextCollection;
        /// <summary>
        /// Keyed by scanner, so only the most recent async call per scanner is kept; a second call
        /// for the same scanner replaces the first entry.
        /// </summary>
        private Dictionary<SPCIScanner, SPCIAsyncCallData> asyncCallDataCollection;

        private static Logger logger = Logger.Instance();

        #region Constructor

        private SPCIControl()
        {
            spciTrans = SpciTrans.Instance();
            contextCollection = new Dictionary<SPCIScanner, SerialCommContext>();
            asyncCallDataCollection = new Dictionary<SPCIScanner, SPCIAsyncCallData>();
        }

        #endregion Constructor

        #region Instance

        /// <summary>
        /// Provides a singleton instance of SPCIControl
        /// </summary>
        /// <returns></returns>
        public static SPCIControl Instance()
        {
            // Lazy creation under the lock, so concurrent first callers all get the same instance.
            lock (syncObj)
            {
                if (instance == null)
                {
                    instance = new SPCIControl();
                }
            }

            return instance;
        }

        #endregion Instance

        #region GetScanner

        /// <summary>
        /// Returns an SPCIScanner object 
        /// </summary>
        /// <param name="portNumber">The serial port number to which the SPCI scanner is connected.</param>
        /// <param name="scanner">Returns the valid reference to SPCI scanner object.</param>
        /// <returns>SPCIStatus (None/GenericFailure/InvalidArguments/FailedToOpenDevice/FailedToInitializeSPCI)</returns>
        public SPCIStatus GetScanner(int portNumber, out SPCIScanner scanner)
        {
            scanner = null;

            SerialCommContext context;
            SPCIStatus status = SPCIStatus.GenericFailure;

            // Each failure after a successful open closes the device again, so only a fully
            // initialised port with a known firmware version is ever registered.
            if (spciTrans.OpenDevice(portNumber, out context) == DeviceOpenStatus.DEVICE_OPEN_SUCCESS)
            {
                if (spciTrans.InitializeSPCI(ref context))
                {
                    string firmwareVersion;
                    if (spciTrans.GetFirmwareVersion(context, out firmwareVersion))
                    {
                        // The scanner object is the key for all later calls. A context is
                        // reachable only through the exact object returned here.
                        scanner = new SPCIScanner(portNumber, firmwareVersion);
                        lock (syncObj)
                        {
                            contextCollection[scanner] = context;
                        }

                        status = SPCIStatus.Success;
                    }
                    else
                    {
                        spciTrans.CloseDevice(context);
                        status = SPCIStatus.FailedToGetFirmwareVersion;
                    }
                }
                else
                {
                    spciTrans.CloseDevice(context);
                    status = SPCIStatus.FailedToInitializeSPCI;
                }
            }
            else
            {
                status = SPCIStatus.FailedToOpenDevice;
            }

            logger.Log(3, String.Format("GetScanner COM Port = {0}, Status = {1}", portNumber, status));
            if (status == SPCIStatus.Success && scanner != null)
            {
                logger.Log(3, scanner.Firmware);
            }

            return status;
        }

        #endregion GetScanner

        #region ReleaseScanner

        /// <summary>
        /// Method to release the SPCI scanner.
        /// This method must be called after you are done with the scanner.
        /// </summary>
        /// <param name="scanner">The SPCI Scanner to release</param>
        /// <returns>An SPCIStatus (None/GenericFailure/SPCIScannerObjectNotValid/FailedToCloseDevice)</returns>
        public SPCIStatus ReleaseScanner(SPCIScanner scanner)
        {
            SPCIStatus status;
            SerialCommContext context;

            // Any object that was never returned by GetScanner, or was already released, fails
            // this lookup and yields SPCIScannerObjectNotValid.
            if (GetContext(scanner, out context))
            {
                if (spciTrans.CloseDevice(context))
                {
                    status = SPCIStatus.Success;
                }
                else
                {
                    status = SPCIStatus.FailedToCloseDevice;
                }

                // The context is removed even when closing fails, so a released scanner can never
                // be used again either way.
                lock (syncObj)
                {
                    contextCollection.Remove(scanner);
                }
            }
            else
            {
                status = SPCIStatus.SPCIScannerObjectNotValid;
            }

            logger.Log(3, String.Format("ReleaseScanner Status = {0}", status));
            return status;
        }

        #endregion ReleaseScanner

        #region Get Configuration

        /// <summary>
        /// Gets the current or default configuration of the scanner.
        /// </summary>
        /// <param name="scanner">The SPCI scanner from which the configuration should be retrieved.</param>
        /// <param name="isCurrent">When true get the current configuration, 
        /// when false gets the default (i.e. stored in flash) configuration 
        /// of the scanner.</param>
        /// <param name="configuration">Returns the configuration in a string with XML format.</param>
        /// <returns>An SPCIStatus object.</returns>
        public SPCIStatus GetConfiguration(SPCIScanner scanner, bool isCurrent, out string configuration)
        {
            //Initialize the arguments to their default values.
            configuration = string.Empty;
            SPCIStatus status = SPCIStatus.GenericFailure;

            SerialCommContext context;
            if (GetContext(scanner, out context))
            {
                Dictionary<ushort, ParamSendValue> paramValues;
                // The transport flag asks for stored values, which is the inverse of isCurrent.
                // false therefore reads the configuration kept in flash.
                if (spciTrans.GetAllParameters(context, !isCurrent, out paramValues))
                {
                    configuration = ConstructXmlAttributeData(paramValues);

                    status = SPCIStatus.Success;
                }
                else
                {
                    status = SPCIStatus.FailedToGetConfiguration;
                }
            }
            else
            {
                status = SPCIStatus.SPCIScannerObjectNotValid;
            }

            logger.Log(5, String.Format("GetConfiguration Status = {0}, Configuration = {1}", status, configuration));

            return status;
        }

        #endregion Get Configuration

        #region Get Parameter

        /// <summary>
        /// Gets the parameter from the scanner
        /// </summary>
        /// <param name="scanner">The SPCI scanner from which the configuration should be retrieved.</param>
        /// <param name="parameterId">The SPCI parameter id</param>
        /// <param name="configuration">Returns the parameter configuration in a string with XML format.</param>
        /// <returns>An SPCIStatus object.</returns>
        public SPCIStatus GetParameter(SPCIScanner scanner, int parameterId, out string configuration)
        {
            //Initialize the arguments to their default values.
            configuration = string.Empty;
            SPCIStatus status = SPCIStatus.GenericFailure;

            SerialCommContext context;
            if (GetContext(scanner, out context))
            {
                ParamSendValue paramValue;
                if (spciTrans.GetParameter(context, parameterId, out paramValue))
                {
                    Dictionary<ushort, ParamSendValue> paramValues = new Dictionary<ushort, ParamSendValue>();
                    // Wraps the single value in a dictionary so it goes through the same XML
                    // builder as a full configuration.
                    paramValues.Add((ushort)parameterId , paramValue);
                    configuration = ConstructXmlAttributeData(paramValues);

                    status = SPCIStatus.Success;
                }
                else
                {
                    status = SPCIStatus.FailedToGetConfiguration;
                }
            }
            else
            {
                status = SPCIStatus.SPCIScannerObjectNotValid;
            }

            logger.Log(3, String.Format("GetParameter status = {0}, configuration = {1}", status, configuration));

            return status;
        }

        #endregion Get Parameter

        #region Set Configuration

        /// <summary>
        /// Configures the SPCI scanner with the given configuration xml file.
        /// NOTE: If both configString (1st argument) or configFilepath are non-null, configString is honored.
        /// </summary>
        /// <param name="scanner">The SPCI scanner to configure.</param>
        /// <param name="configString">(in) Xml formatted configuration string.
        /// (out) Current configuration of the scanner.
        /// Set this argument to null, if you wish to configure the scanner 
        /// using a config xml file.</param>
        /// <param name="configFilepath">The complete file path for the xml configuration file.</param>
        /// <param name="isPersistent">When true, the configuration is stored in flash.</param>
        /// <returns>An SPCIStatus object.</returns>
        public SPCIStatus ConfigureScanner(SPCIScanner scanner, ref string configString, 
            string configFilepath, bool isPersistent)
        {
            SPCIStatus status = SPCIStatus.GenericFailure;

            SerialCommContext context;
            if (GetContext(scanner, out context))
            {
                // A non-empty configString takes precedence, and the file path is read only when
                // the string is null or empty.
                if (string.IsNullOrEmpty(configString))
                {
                    if (configFilepath != null && configFilepath.Trim() != string.Empty)
                    {
                        if (!ReadConfigurationData(configFilepath, out configString))
                        {
                            status = SPCIStatus.FailedToReadConfigFile;
                        }
                    }
                    else
                    {
                        status = SPCIStatus.ConfigFilepathNotSpecified;
                    }
                }

                // When configString ends up non-empty, it is replaced on success by the scanner's
                // reported values, which is why it is passed by ref.
                if (!string.IsNullOrEmpty(configString))
                {
                    List<ParamSendValue> paramSendValueList;
                    bool parsed = ConstructParamSendValueList(configString, out paramSendValueList);

                    // A configuration that does not parse is not sent at all.
                    Dictionary<ushort, ParamSendValue> updatedParamValues;
                    if (parsed && spciTrans.SetParameters(context, paramSendValueList, isPersistent, out updatedParamValues))
                    {
                        configString = ConstructXmlAttributeData(updatedParamValues);

                        status = SPCIStatus.Success;
                    }
                    else
                    {
                        status = SPCIStatus.FailedToConfigureScanner;
                    }
                }//if (configString != NULL)
            }//if (GetContext(scanner, out context))
            else
            {
                status = SPCIStatus.SPCIScannerObjectNotValid;
            }

            logger.Log(5, String.Format("ConfigureScanner status = {0} configuration = {1}", status, configString));

            return status;
        }

        /// <summary>
        /// Configures the scanner asynchronously. Clients can register to the 
        /// ConfigureScannerCompleted and ConfigureScannerProgressChanged events
        /// </summary>
        /// <param name="userState">A unique user supplied object to be provided in the 
        /// notification of progress and completed events. This object can be used by 
        /// clients to help determine that a particular event notification belongs to 
        /// their corresponding call to ConfigureScanner. This object can range from a 
        /// simple value type to an instance of a process.</param>
        /// <param name="scanner">The SPCI Scanner to configure</param>
        /// <param name="configString">(in) Xml formatted configuration string.
        /// (out) Current configuration of the scanner.
        /// Set this argument to null, if you wish to configure the scanner 
        /// using a config xml file.</param>
        /// <param name="configFilepath">The complete file path for the xml configuration file.</param>
        /// <param name="isPersistent">When true, the configuration is stored in flash.</param>
        /// <returns></returns>
        public bool ConfigureScannerAsync(object userState, SPCIScanner scanner,
            string configString, string configFilepath, bool isPersistent)
        {
            return ConfigureScannerAsync(userState, scanner, configString, configFilepath, isPersistent, DEFAULT_PARAM_RANGE_SIZE);
        }

        /// <summary>
        /// Configures the scanner asynchronously. Clients can register to the 
        /// ConfigureScannerCompleted and ConfigureScannerProgressChanged events
        /// The configuration for the scanner is set on a range of parameters
        /// for performance reasons (as some parameters can have upto 100 bytes of data).
        /// This method allows the client to specify the size of the range.
        /// </summary>
        /// <param name="userState">A unique user supplied object to be provided in the 
        /// notification of progress and completed events. This object can be used by 
        /// clients to help determine that a particular event notification belongs to 
        /// their corresponding call to ConfigureScanner. This object can range from a 
        /// simple value type to an instance of a process.</param>
        /// <param name="scanner">The SPCI Scanner to configure</param>
        /// <param name="configString">(in) Xml formatted configuration string.
        /// (out) Current configuration of the scanner.
        /// Set this argument to null, if you wish to configure the scanner 
        /// using a config xml file.</param>
        /// <param name="configFilepath">The complete file path for the xml configuration file.</param>
        /// <param name="isPersistent">When true, the configuration is stored in flash.</param>
        /// <param name="paramRangeSize">Size of the range of parameters for
        /// which the configuration is done in one request.</param>
        /// <returns></returns>
        public bool ConfigureScannerAsync(object userState, SPCIScanner scanner,
            string configString, string configFilepath, bool isPersistent, int paramRangeSize)
        {
            // A background thread does not keep the process alive, so an application that exits
            // while a configuration is running ends the transfer.
            Thread workerThread = new Thread(new ParameterizedThreadStart(ConfigureScanner));
            workerThread.IsBackground = true;

            SPCIAsyncCallData asyncCallData = new SPCIAsyncCallData(userState, scanner, configString, configFilepath, paramRangeSize);
            asyncCallData.IsPersistent = isPersistent;

            try
            {
                // The entry is stored before the thread starts, so the worker's removal at the end
                // always comes after this insertion.
                lock (asyncCallDataCollection)
                {
                    asyncCallDataCollection[scanner] = asyncCallData;
                }
                workerThread.Start(asyncCallData);

                return true;
            }
            catch (Exception excp)
            {
                logger.Log(excp);
                return false;
            }
        }

        /// <summary>
        /// The event to report asynchronous progress from ConfigureScannerAsync method
        /// </summary>
        public event ConfigureSPCIScannerProgressChangedEventHandler ConfigureScannerProgressChanged;

        /// <summary>
        /// The event that is raised in response to a call to ConfigureScannerAsync method.
        /// </summary>
        public event SPCIAsyncCompletedEventHandler ConfigureScannerCompleted;

        #endregion Set Configuration

        #region Private helper methods

        /// <summary>
        /// Builds an &lt;attrib_list&gt; of &lt;attribute&gt; elements, each holding id, datatype
        /// and value, in ascending parameter ID order whatever the dictionary order. An empty
        /// dictionary gives just the opening and closing list tags.
        /// </summary>
        private string ConstructXmlAttributeData(Dictionary<ushort, ParamSendValue> paramValues)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ATTRIB_LIST_START_TAG);

            var sortedParamValues = paramValues.OrderBy(p => p.Value.ParameterId);

            foreach (KeyValuePair<ushort, ParamSendValue> kvp in sortedParamValues)
            {
                //Special case for devices that are not available
                //do not send xml data for these params
                if (kvp.Value.SettingValue != null && kvp.Value.Type != SettingType.SETTING_TYPE_NONE)
                {
                    sb.Append(CR_TAB);
                    sb.Append(ATTRIB_START_TAG);

                    sb.Append(CR_TAB_TAB);
                    sb.Append(ID_START_TAG);
                    sb.Append(kvp.Value.ParameterId);
                    sb.Append(ID_END_TAG);

                    sb.Append(CR_TAB_TAB);
                    sb.Append(TYPE_START_TAG);
                    sb.Append(GetValueType(kvp.Value));
                    sb.Append(TYPE_END_TAG);

                    sb.Append(CR_TAB_TAB);
                    sb.Append(VALUE_START_TAG);
                    sb.Append(GetValueAsString(kvp.Value));
                    sb.Append(VALUE_END_TAG);

                    sb.Append(CR_TAB);
                    sb.Append(ATTRIB_END_TAG);
                }//if not SPCI_String_NA
            }//foreach param in paramArray

            sb.Append(CR);
            sb.Append(ATTRIB_LIST_END_TAG);

            return sb.ToString();
        }

        /// <summary>
        /// Converts a given parameter into its string value counterpart.
        /// </summary>
        /// <param name="psv">The parameter whose value is to be converted into string</param>
        /// <returns>The string representation of the parameter value.</returns>
        private string GetValueAsString(ParamSendValue psv)
        {
            StringBuilder sb = new StringBuilder();

            switch (psv.Type)
            {
                case SettingType.SETTING_TYPE_BYTE:
                    // Only the first byte is used and is written as a decimal number, for example
                    // 200 becomes "200".
                    sb.Append(psv.SettingValue[0]);
                    break;

                case SettingType.SETTING_TYPE_BYTE_ARRAY:
                    // Each byte is written as two hex digits with a 0x prefix and a trailing
                    // space. For example, bytes 5 and 171 become "0x05 0xAB ". The space is what
                    // separates the entries again when the list is parsed back.
                    for (int i = 0; i < psv.ArrayLength; i++)
                    {
                        string formattedString;

                        // {0:X} drops a leading zero, so single-digit values get the zero added by
                        // hand to keep every entry two digits wide.
                        if (psv.SettingValue[i] <= 0x0F)
                        {
                            formattedString = String.Format("0x0{0:X} ", psv.SettingValue[i]);
                        }
                        else
                        {
                            formattedString = String.Format("0x{0:X} ", psv.SettingValue[i]);
                        }

                        sb.Append(formattedString);
                    }

                    break;

                case SettingType.SETTING_TYPE_WORD:
                    // The word is read as a little-endian signed 16-bit value. For example, bytes
                    // 0x10 0x27 give 10000, and 0xFF 0xFF gives -1.
                    sb.Append(BitConverter.ToInt16(psv.SettingValue, 0));
                    break;
            }//switch
            return sb.ToString();
        }

        /// <summary>
        /// Maps the setting type to the single-letter datatype code that CreateParamSendValue
        /// accepts back. Flag and string values are stored as byte and array types, so they come
        /// back as B and A.
        /// </summary>
        private string GetValueType(ParamSendValue psv)
        {
            string valueType = string.Empty;
            switch (psv.Type)
            {
                case SettingType.SETTING_TYPE_BYTE:
                    valueType = DATATYPE_BYTE;
                    break;

                case SettingType.SETTING_TYPE_BYTE_ARRAY:
                    valueType = DATATYPE_ARRAY;
                    break;

                case SettingType.SETTING_TYPE_WORD:
                    valueType = DATATYPE_WORD;
                    break;
            }//switch

            return valueType;
        }

        private bool GetContext(SPCIScanner scanner, out SerialCommContext context)
        {
            bool success = false;
            context = null;

            lock (syncObj)
            {
                success = contextCollection.TryGetValue(scanner, out context);
            }

            return success;
        }

        /// <summary>
        /// Constructs a parameter configuration list from a string containing 
        /// data in XML format.
        /// </summary>
        /// <param name="configuration">The string containing data in XML format 
        /// (for the format refer to Windows help file for SPCI).</param>
        /// <param name="psvList">The constructed parameter configuration list.</param>
        /// <returns>True when the list is constructed without any errors.</returns>
        private bool ConstructParamSendValueList(string configuration, 
            out List<ParamSendValue> psvList)
        {
            psvList = new List<ParamSendValue>();

            bool success = true;
            XmlTextReader reader = new XmlTextReader(new StringReader(configuration));
            // Turning off the resolver keeps the reader from fetching external DTDs or entities
            // named in the supplied text.
            reader.XmlResolver = null;

            ParamSendValue psv;
            string currentElement = string.Empty;

            int paramId = -1;
            string paramType = string.Empty;
            string paramValue = string.Empty;

            try
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            currentElement = reader.Name;
                            switch (reader.Name)
                            {
                                // Each new <attribute> clears the previous values, so a field
                                // missing from one attribute is never inherited from the one
                                // before.
                                case ATTRIBUTE:
                                    psv = null;
                                    paramId = -1;
                                    paramType = string.Empty;
                                    paramValue = string.Empty;
                                    break;
                            }
                            break;

                        case XmlNodeType.EndElement:
                            switch (reader.Name)
                            {
                                case ATTRIBUTE:
                                    // An attribute is kept only when id, datatype and value were
                                    // all present and the value parsed. Anything else is dropped
                                    // silently without failing the whole list.
                                    if (paramId != -1 && paramType != string.Empty &&
                                        paramValue != string.Empty &&
                                        CreateParamSendValue(paramId, paramType, paramValue, out psv))
                                    {
                                        psvList.Add(psv);
                                    }

                                    break;
                            }
                            break;

                        case XmlNodeType.Text:
                            switch (currentElement)
                            {
                                case ID:
                                    // Non-integer ID text throws here. That ends the whole parse
                                    // with false, but the attributes already added stay in the
                                    // list.
                                    paramId = reader.ReadContentAsInt();
                                    break;
                                case DATATYPE:
                                    paramType = reader.Value.Trim();
                                    break;
                                case VALUE:
                                    paramValue = reader.Value.Trim();
                                    break;
                            }
                            break;

                        case XmlNodeType.Attribute:
                            break;
                    }//switch (reader.NodeType)
                }//while
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns false and a null psv for IDs outside 0..MAX_PARAM_ID, for unknown datatype
        /// codes, and for values that do not parse for the given type.
        /// </summary>
        private bool CreateParamSendValue(int paramId, string paramType, string paramValue, out ParamSendValue psv)
        {
            psv = null;
            byte[] settingValue;
            SettingType settingType;
            bool boolValue;
            byte byteValue;

            if (paramId > -1 && paramId <= MAX_PARAM_ID)
            {
                switch (paramType)
                {
                    case DATATYPE_FLAG:
                        // bool.TryParse accepts only "true" or "false" in any letter case, not "1"
                        // or "0". The flag is sent as a one-byte 1 or 0.
                        if (bool.TryParse(paramValue, out boolValue))
                        {
                            settingValue = new byte[] { (byte)((boolValue) ? 1 : 0) };
                            settingType = SettingType.SETTING_TYPE_BYTE;
                            psv = new ParamSendValue((ushort)paramId, settingType, settingValue);
                            return true;
                        }
                        break;

                    case DATATYPE_BYTE:
                        if (byte.TryParse(paramValue, out byteValue))
                        {
                            settingValue = new byte[] { byteValue };
                            settingType = SettingType.SETTING_TYPE_BYTE;
                            psv = new ParamSendValue((ushort)paramId, settingType, settingValue);
                            return true;
                        }
                        else
                        {
                            //This hack exists in case value is sent as below:
                            //<value>0x01</value> OR <value>0x10</value>
                            paramValue = paramValue.ToLower();
                            // Everything up to and including the first "x" is discarded and the
                            // rest is read as hex. For example, "0x1F" becomes 31. Values above
                            // 0xFF throw and are rejected.
                            if (paramValue.Contains("x"))
                            {
                                int pos = paramValue.ToLower().IndexOf("x");
                                paramValue = paramValue.Substring(pos + 1);

                                try
                                {
                                    byteValue = byte.Parse(paramValue, System.Globalization.NumberStyles.HexNumber);
                                    settingValue = new byte[] { byteValue };
                                    settingType = SettingType.SETTING_TYPE_BYTE;
                                    psv = new ParamSendValue((ushort)paramId, settingType, settingValue);
                                    return true;
                                }
                                catch
                                {
                                }
                            }
                        }//else byte.TryParse                        
                        break;

                    case DATATYPE_ARRAY:
                        // Splits on the 0x prefix. For example, "0x05 0xAB" gives the tokens "",
                        // "05 " and "AB", which become the bytes {5, 171}. Tokens that are not
                        // valid hex bytes are skipped, so the array can come out shorter than the
                        // input or even empty.
                        string[] tokens = paramValue.Split(new string[] { "0x", "0X" }, StringSplitOptions.None);
                        int tokenLength = tokens.Count();
                        List<byte> byteList = new List<byte>();

                        for (int i = 0; i < tokenLength; i++)
                        {
                            string token = tokens[i].Trim();
                            if (token != string.Empty)
                            {
                                try
                                {
                                    // The untrimmed token is parsed, which works because
                                    // NumberStyles.HexNumber allows leading and trailing white
                                    // space.
                                    byteList.Add(byte.Parse(tokens[i], System.Globalization.NumberStyles.HexNumber));

                                }
                                catch
                                {
                                }
                            }
                        }

                        settingValue = byteList.ToArray();
                        settingType = SettingType.SETTING_TYPE_BYTE_ARRAY;
                        psv = new ParamSendValue((ushort)paramId, settingType, settingValue);

                        return true;
                    case DATATYPE_STRING:
                        char[] charArray = paramValue.ToCharArray();
                        // Each character is cast to a byte, keeping only the low 8 bits of its
                        // UTF-16 code. Text outside Latin-1 does not round-trip.
                        settingValue = charArray.Select(x => (byte)x).ToArray();
                        settingType = SettingType.SETTING_TYPE_BYTE_ARRAY;
                        psv = new ParamSendValue((ushort)paramId, settingType, settingValue);
                        return true;
                    case DATATYPE_WORD:
                        short shortValue;
                        if (short.TryParse(paramValue, out shortValue))
                        {
                            // Stored little-endian, low byte first. For example, 300 becomes
                            // {0x2C, 0x01}, which matches how GetValueAsString reads words back.
                            settingValue = new byte[] { (byte)shortValue, 
                                (byte)(shortValue >> 8)};
                            settingType = SettingType.SETTING_TYPE_WORD;
                            psv = new ParamSendValue((ushort)paramId, settingType, settingValue);
                            return true;
                        }
                        else
                        {
                            //This hack exists in case value is sent as below:
                            //<value>0x01</value> OR <value>0x10</value>
                            paramValue = paramValue.ToLower();
                            if (paramValue.Contains("x"))
                            {
                                int pos = paramValue.ToLower().IndexOf("x");
                                paramValue = paramValue.Substring(pos + 1);

                                try
                                {
                                    // Hex parsing of a short accepts all four digits, so "0x8000"
                                    // gives -32768 and "0xFFFF" gives -1. That is the same bit
                                    // pattern as the unsigned value.
                                    shortValue = short.Parse(paramValue, System.Globalization.NumberStyles.HexNumber);
                                    settingValue = new byte[] { (byte)shortValue, 
                                    (byte)(shortValue >> 8)};
                                    settingType = SettingType.SETTING_TYPE_WORD;
                                    psv = new ParamSendValue((ushort)paramId, settingType, settingValue);
                                    return true;
                                }
                                catch
                                {
                                }
                            }
                        }//else short.TryParse
                        break;
                    default:
                        break;
                }//switch
            }//if valid paramId

            return false;
        }

        /// <summary>
        /// Pulls the &lt;attrib_list&gt; element out of a larger XML file. Returns false only when
        /// the file cannot be opened or is not well-formed XML.
        /// </summary>
        private static bool ReadConfigurationData(string configFilepath, out string configString)
        {
            configString = string.Empty;

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            XmlReader reader;
            try
            {
                reader = XmlReader.Create(configFilepath, settings);
            }
            catch (Exception excp)
            {
                logger.Log(excp.Message);
                logger.Log(excp.StackTrace);
                return false;
            }

            try
            {
                while (reader.Read())
                {
                    // If several attrib_list elements exist, each one overwrites the previous, so
                    // the last one in the file wins.
                    if (reader.IsStartElement() && reader.Name == ATTRIBUTE_LIST)
                    {
                        configString = reader.ReadOuterXml();
                    }
                }
            }
            catch (XmlException xmlExcp)
            {
                logger.Log(xmlExcp.Message);
                logger.Log(xmlExcp.StackTrace);
                return false;
            }
            finally
            {
                reader.Close();
            }

            //Sanity Check
            int pos = configString.IndexOf(">");
            configString = configString.Remove(0, pos + 1);
            configString = configString.Insert(0, ATTRIB_LIST_START_TAG);
            logger.Log(5, configString);

            return true;
        }

        /// <summary>
        /// Configures the given scanner with the configString, or, if 
        /// configString was set to null, with the xml configuration 
        /// file specified by the 'configFilepath'
        /// </summary>
        /// <param name="paramObj">The SPCIAsyncCallData object as parameter</param>
        private static void ConfigureScanner(object paramObj)
        {
            //Initialize the arguments to their default values.
            SPCIStatus status = SPCIStatus.GenericFailure;

            SPCIAsyncCallData callData = (SPCIAsyncCallData) paramObj;
            string configString = callData.ConfigString;
            string configFilepath = callData.ConfigFilepath;

            Exception error = null;
            bool cancelled = false;

            SerialCommContext context;
            if (instance.GetContext(callData.Scanner, out context))
            {
                if (string.IsNullOrEmpty(configString))
                {
                    if (configFilepath != null && configFilepath.Trim() != string.Empty)
                    {
                        if (!ReadConfigurationData(configFilepath, out configString))
                        {
                            status = SPCIStatus.FailedToReadConfigFile;
                        }
                    }
                    else
                    {
                        status = SPCIStatus.ConfigFilepathNotSpecified;
                    }
                }

                if (configString != null)
                {
                    List<ParamSendValue> paramSendValueList;
                    // A configuration that does not parse is not sent at all.
                    if (!instance.ConstructParamSendValueList(configString, out paramSendValueList))
                    {
                        paramSendValueList.Clear();
                    }

                    Dictionary<UInt16, ParamSendValue> updatedParamValues;
                    string groupedConfigString = string.Empty;
                    int progressLevel = 0;
                    int paramsCount = paramSendValueList.Count;
                    int paramIdStart = 0;
                    int configuredParams = 0;
                    // Sends parameters in ID windows of GroupSize. For example, with 100 the
                    // windows are 0-99, then 100-199, and so on. Each window that holds parameters
                    // becomes one SetParameters request.
                    while (configuredParams < paramsCount)
                    {
                        List<ParamSendValue> selectedParamSendValueList = paramSendValueList.Where(psv =>
                            psv.ParameterId >= paramIdStart && psv.ParameterId < paramIdStart + callData.GroupSize)
                            .ToList();

                        // Empty windows are skipped without any request or progress event. The
                        // loop also stops once the window start passes MAX_PARAM_ID, so it ends
                        // even if some parsed entries never fall into a window.
                        if (selectedParamSendValueList.Count == 0)
                        {
                            if (paramIdStart > MAX_PARAM_ID)
                            {
                                break;
                            }
                            else
                            {
                                paramIdStart += callData.GroupSize;
                                continue;
                            }
                        }

                            if (instance.spciTrans.SetParameters(context, selectedParamSendValueList,
                                callData.IsPersistent, out updatedParamValues))
                            {
                                groupedConfigString = instance.ConstructXmlAttributeData(updatedParamValues);
                                status = SPCIStatus.Success;

                                configuredParams += selectedParamSendValueList.Count;
                                paramIdStart += callData.GroupSize;

                                //NOTE: Set this percentage to an integer.
                                progressLevel = (configuredParams * 100) / paramsCount;
                            }
                            else
                            {
                                // The first failing group ends the loop without a progress event.
                                // The completed event then reports FailedToConfigureScanner.
                                status = SPCIStatus.FailedToConfigureScanner;
                                break;
                            }

                            // Each progress event carries only the values the scanner returned for
                            // the group just sent, not the whole configuration.
                            ConfigureSPCIScannerProgressChangedEventArgs e = new ConfigureSPCIScannerProgressChangedEventArgs(
                                  callData.Scanner, status, groupedConfigString, progressLevel, callData.UserState);

                            logger.Log(3, e);
                            if (instance.ConfigureScannerProgressChanged != null)
                            {
                                instance.ConfigureScannerProgressChanged.Invoke(instance, e);
                            }
                    }//while configuredParams < paramsCount
                }//if (configString != NULL)
                else
                {
                    logger.Log("In ConfigureScanner: config string is null");
                    status = SPCIStatus.FailedToReadConfigFile;
                }
            }//if (GetContext(scanner, out context))
            else
            {
                logger.Log("In ConfigureScanner: SPCI Scanner object not valid");
                status = SPCIStatus.SPCIScannerObjectNotValid;
            }

            // Raised exactly once per call on every path, success or failure. The error and
            // cancelled fields are always null and false.
            SPCIAsyncCompletedEventArgs completedArgs = new SPCIAsyncCompletedEventArgs(status, error, cancelled, callData.UserState);
            logger.Log(3, completedArgs);

            if (instance.ConfigureScannerCompleted != null)
            {
                instance.ConfigureScannerCompleted.Invoke(instance, completedArgs);
            }

            try
            {
                // Removing the entry is the last step. Any exception here is swallowed, so the
                // completed event has already been raised regardless.
                lock (instance.asyncCallDataCollection)
                {
                    instance.asyncCallDataCollection.Remove(callData.Scanner);
                }
            }
            catch { }
        }

        #endregion Private helper methods
    }

    /// <summary>
	/// Class to report ConfigureScannerAsync progress status
    /// </summary>
    public class ConfigureSPCIScannerProgressChangedEventArgs : ProgressChangedEventArgs
    {
#pragma warning disable 414
        private SPCIScanner scanner;
        private SPCIStatus status;
        private string configuration;

        public ConfigureSPCIScannerProgressChangedEventArgs(SPCIScanner scanner, SPCIStatus status,
            string configuration, int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
            this.scanner = scanner;
            this.status = status;
            this.configuration = configuration;
        }

        public SPCIScanner Scanner
        {
            get { return scanner; }
        }

        public SPCIStatus Status
        {
            get { return status; }
        }

        public string Configuration
        {
            get { return configuration; }
        }

        public override string ToString()
        {
            string toString = String.Format("ConfigureSPCIScannerProgressChangedEventArgs  Status = {0}, Progress = {1}, UserState = {2}, Configuration = {3}",
                status, ProgressPercentage, UserState, configuration);

            return toString;
        }
#pragma warning restore 414
    }

    /// <summary>
    /// Class to report ConfigureScannerAsync complete status
    /// </summary>
    public class SPCIAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
#pragma warning disable 414
        private SPCIStatus status;
        public SPCIAsyncCompletedEventArgs(SPCIStatus status, Exception error, bool cancelled, object userState)
            :base(error, cancelled, userState)
        {
            this.status = status;
        }

        public SPCIStatus Status
        {
            get { return status; }
        }

        public override string ToString()
        {
            string toString = String.Format("SPCIAsyncCompletedEventArgs  Status = {0} UserState = {1}", status, UserState);

            return toString;
        }
#pragma warning restore 414
    }
    #endregion Public interface
}
