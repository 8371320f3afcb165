/*
 * Bundles the arguments of one asynchronous scanner configuration into the single object a worker
 * thread receives. Every value is fixed at construction except the persistence flag, which the
 * caller sets afterwards. ConfigureScannerAsync builds one, stores it per scanner, and passes it
 * to the thread, which reads the config string or file, group size and flag from it.
 */
using NGSolutionGlobals;

namespace NGScannerCommunication
{
    internal class SPCIAsyncCallData
    {
        private object userState;
        private SPCIScanner scanner;
        private string configFilepath;
        private string configString;
        private int groupSize;
        private bool groupByType;
        /// <summary>
        /// No constructor sets this, so it stays false until IsPersistent is assigned.
        /// </summary>
        private bool isPersistent;

        internal object UserState
        {
            get { return userState; }
        }

        internal SPCIScanner Scanner
        {
            get { return scanner; }
        }

        internal string ConfigFilepath
        {
            get { return configFilepath; }
        }

        internal string ConfigString
        {
            get { return configString; }
        }
        internal int GroupSize
        {
            get { return groupSize; }
        }
        internal bool GroupByType
        {
            get { return groupByType; }
        }
        internal bool IsPersistent
        {
            get { return isPersistent; }
            set { isPersistent = value; }
        }

        /// <summary>
        /// Uses SPCIControl.DEFAULT_PARAM_RANGE_SIZE, which is 100, as the group size.
        /// </summary>
        internal SPCIAsyncCallData(object userState, SPCIScanner scanner, string configString, string configFilepath)
            : this(userState, scanner, configString, configFilepath, SPCIControl.DEFAULT_PARAM_RANGE_SIZE)
        {
        }

        /// <summary>
        /// Leaves grouping by type off.
        /// </summary>
        internal SPCIAsyncCallData(object userState, SPCIScanner scanner, string configString, string configFilepath, int groupSize)
            : this(userState, scanner, configString, configFilepath, groupSize, false)
        {
        }

        internal SPCIAsyncCallData(object userState, SPCIScanner scanner, string configString, string configFilepath, int groupSize, bool groupByType)
        {
            this.userState = userState;
            this.scanner = scanner;
            this.configString = configString;
            this.configFilepath = configFilepath;
            this.groupSize = groupSize;
            this.groupByType = groupByType;
        }

        /// <summary>
        /// Leaves every field at its default, and only code inside this class can call it.
        /// </summary>
        private SPCIAsyncCallData()
        {
        }
    }
}
