/*
 * Collects a machine's product details and two battery slots, with index 0 as the primary and 1 as
 * the secondary. ReadSystemInfo fills the slots either from a local test XML file when test mode
 * is on, or by loading an interop assembly from Program Files and calling its command class
 * through reflection. That command returns XML with CTLabel and SerialNumber elements.
 * NumDetectedBatteries counts slots filled with a CT label other than the placeholder. Each method
 * catches and logs its own exceptions, so a failed read leaves placeholder values in place instead
 * of throwing.
 */
using System;
using System.Management;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using BatteryTest;

namespace IXVEVO.BRCU
{
    public class SystemInfo
    {
        private string _productName;	//Model
        private string _serialNumber;	//SN
        private string _productNumber;
        private int _numDetectedBatteries;
        private string _productImageFile;
        private string _dateChecked; //Date Checked
        private string _webxStatus; //Validation Status         
        /// <summary>
        /// Maps four of the recall states to display text. NotAvailable has no entry.
        /// </summary>
        private Dictionary<RecallStateEnum, string> RecallStateDescription;
        /// <summary>
        /// Set by LoadCaslAssembly. Both Run methods dereference it, so they log and return null
        /// until a load has succeeded.
        /// </summary>
        private Assembly CaslAssemblyInstance;
        Program BT = new Program();
        /// <summary>
        /// Both entries are created in the constructor, so PrimaryBattery and SecondaryBattery
        /// start with placeholder values rather than null.
        /// </summary>
        private Battery[] _battery = new Battery[2];

        public System.String ProductName
        {
            get { return _productName; }
        }

        public System.String SerialNumber
        {
            get { return _serialNumber; }
        }

        public System.String ProductNumber
        {
            get { return _productNumber; }
        }

        public int NumDetectedBatteries
        {
            get { return _numDetectedBatteries; }
            set { _numDetectedBatteries = value; }
        }

        public System.String DateChecked
        {
            get { return _dateChecked; }
            set { _dateChecked = value; }
        }

        public System.String ProductImageFile
        {
            get { return _productImageFile; }
            set { _productImageFile = value; }
        }

        public Battery PrimaryBattery
        {
            get { return _battery[0]; }
        }

        public Battery SecondaryBattery
        {
            get { return _battery[1]; }
        }

        public Battery[] Batteries
        {
            get { return _battery; }
        }

        public string WebxStatus
        {
            set
            {
                _webxStatus = value;
            }

            get
            {
                return _webxStatus;
            }
        }

        public SystemInfo()
        {
            try
            {
                RecallStateDescription = new Dictionary<RecallStateEnum, string>();
                RecallStateDescription[RecallStateEnum.Recall] = "Recall needed";
                RecallStateDescription[RecallStateEnum.NoRecall] = "No recall needed";
                RecallStateDescription[RecallStateEnum.Recalled] = "Already recalled";
                RecallStateDescription[RecallStateEnum.Unknown] = "Unknown or Invalid";

                _battery[0] = new Battery("No Battery Detected", "Not Detected");  //added to initialize the battery objects.
                _battery[1] = new Battery("No Battery Detected", "Not Detected");
                _webxStatus = "";
                // Records construction time in the current culture's default format, not the time
                // of the battery read.
                _dateChecked = DateTime.Now.ToString();
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'SystemInfo' : " + ex.Message);
            }
        }

        /// <summary>
        /// When test data was loaded, the hardware path is skipped. If the interop assembly cannot
        /// be found or loaded, the slots keep their placeholders and the count stays 0. The count
        /// is not reset here, so a second call adds to it again.
        /// </summary>
        public void ReadSystemInfo()
        {
            try
            {
                if (!RunningInTestMode())
                {
                    if (LoadCaslAssembly())
                    {
                        GetBatteryInformation();
                    }
                }           
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'ReadSystemInfo' : " + ex.Message);
            }
        }

        internal Boolean LoadCaslAssembly()
        {
            string fileLocation = null;
            bool retVal = true;

            try
            {
                // On a 64-bit OS the x86 folder is built from the system drive root, so a system
                // directory of C:\Windows\System32 gives C:\Program Files (x86). Otherwise the
                // ProgramFiles special folder is used.
                fileLocation = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (Environment.Is64BitOperatingSystem)
                {
                    fileLocation = Path.GetPathRoot(Environment.SystemDirectory) + @"Program Files (x86)";
                }

                // The two install folders are tried in this order, and the first one containing
                // the interop DLL wins. If neither has it, false is returned without loading
                // anything.
                if (File.Exists(fileLocation + @"\HP\Shared\Net4.5\Interop.hputilsLib.dll"))
                {
                    fileLocation = fileLocation + @"\HP\Shared\Net4.5\Interop.hputilsLib.dll";
                }
                else if (File.Exists(fileLocation + @"\MellaDor\Shared\Net4.5\Interop.hputilsLib.dll"))
                {
                    fileLocation = fileLocation + @"\MellaDor\Shared\Net4.5\Interop.hputilsLib.dll";
                }
                else
                {
                    retVal = false;
                }
                
                if (retVal)
                {
                    CaslAssemblyInstance = Assembly.LoadFrom(fileLocation);
                    if (CaslAssemblyInstance == null)
                    {
                        retVal = false;
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'LoadCaslAssembly' : " + ex.Message);
                return false; 
            }
        }

        /// <summary>
        /// Requires a successful LoadCaslAssembly. A missing type or method, or a failure inside
        /// Get, is logged and null is returned, so callers must handle null.
        /// </summary>
        internal object RunCaslGetCommand(string caslCommand)
        {
            object caslCommandResult = null;
            try
            {

                Type caslCommandClass = CaslAssemblyInstance.GetType("hputilsLib.CaslCommandClass", false);
                Object caslCommandObject = Activator.CreateInstance(caslCommandClass);
                MethodInfo caslGetCommand = caslCommandClass.GetMethod("Get");
                object[] caslGetParams = new object[2];
                caslGetParams[0] = caslCommand;
                caslGetParams[1] = new object();
                // Get takes its result by reference. Reflection copies the by-ref value back into
                // the argument array after Invoke, which is why the result is read from
                // caslGetParams[1] rather than from the return value.
                caslGetCommand.Invoke(caslCommandObject, caslGetParams);
                caslCommandResult = caslGetParams[1];
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'RunCaslGetCommand' : " + ex.Message);
            }
            return caslCommandResult;
        }

        internal object RunCaslExecuteCommand(string caslCommand, object commandParam)
        {
            object caslCommandResult = null;
            try
            {

                Type caslCommandClass = CaslAssemblyInstance.GetType("hputilsLib.CaslCommandClass", false);
                Object caslCommandObject = Activator.CreateInstance(caslCommandClass);
                MethodInfo caslExecuteCommand = caslCommandClass.GetMethod("Execute");
                object[] caslExecuteParams = new object[3];
                caslExecuteParams[0] = caslCommand;
                caslExecuteParams[1] = commandParam;
                caslExecuteParams[2] = new object();
                // Same by-ref pattern as above, with the result returned in caslExecuteParams[2].
                caslExecuteCommand.Invoke(caslCommandObject, caslExecuteParams);
                caslCommandResult = caslExecuteParams[2];
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'RunCaslExecuteCommand' : " + ex.Message);
                // The {1:X8} format prints HResult as eight hex digits, so -2147467259 is logged
                // as 0x80004005.
                BT.WriteDebugLogs("An exception occurred 'RunCaslExecuteCommand' : " + string.Format("(HRESULT:0x{1:X8}) {0}", ex.Message, ex.HResult));

            }
            return caslCommandResult;
        }

        internal void GetBatteryInformation()
        {
            string xmlResult = null;
            try
            {
                // A null result from the Get call fails the bool cast, which the catch logs, so
                // neither slot is read.
                if ((bool)RunCaslGetCommand("Battery.Info.Supported"))
                {
                    BT.WriteDebugLogs("Start Getting First battery Information");
                    // Slot 0 is fetched and parsed before slot 1, and each XML result is written
                    // only to its own index.
                    GetBatteryDataFromCASL(0, out xmlResult);
                    GetBatteryDataFromCASLXml(0, xmlResult);
                    xmlResult = null;
                    BT.WriteDebugLogs("Start Getting Second battery Information");
                    GetBatteryDataFromCASL(1, out xmlResult);
                    GetBatteryDataFromCASLXml(1, xmlResult);
                }
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'GetBatteryInformation' : " + ex.Message);
            }
            
        }

        internal void GetBatteryDataFromCASL(byte BatteryNum, out string xmlBatteryData)
        {
            xmlBatteryData = null;
            try
            {
                // The battery number is passed boxed as a byte. The result's ToString is treated
                // as the XML text, and a null result throws into the catch.
                object caslCommandResult = RunCaslExecuteCommand("Battery.Info", BatteryNum);
                xmlBatteryData = caslCommandResult.ToString();
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'GetBatteryDataFromCASL' : " + ex.Message);
                xmlBatteryData = @"<CTLabel>No Battery Detected</CTLabel>";
                xmlBatteryData = @"<SerialNumber>Not Detected</SerialNumber>";
            }

        }

        private void GetBatteryDataFromCASLXml(int BatteryNum, string xmlBatteryData)
        {
            try
            {
                XmlDocument xmlBatteryDoc = new XmlDocument();
                // Takes the first CTLabel and SerialNumber anywhere in the document. Null or
                // malformed XML, or a missing tag (indexing an empty list gives null), throws
                // before the slot or the count changes, so a failed parse leaves that slot as it
                // was.
                xmlBatteryDoc.LoadXml(xmlBatteryData);
                XmlNodeList ctNumParent = xmlBatteryDoc.GetElementsByTagName("CTLabel");
                XmlNodeList snParent = xmlBatteryDoc.GetElementsByTagName("SerialNumber");
                string ctNum = ctNumParent[0].InnerText;
                string sn = snParent[0].InnerText;
                // Only a CT label different from the placeholder counts as a detected battery, but
                // the slot is overwritten either way.
                if (ctNum != ("No Battery Detected"))
                {
                    _numDetectedBatteries++;
                }
                _battery[BatteryNum].CTNumber = ctNum;
                _battery[BatteryNum].SerialNumber = sn;
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'GetBatteryDataFromCASLXml' : " + ex.Message);
            }
        }

        internal void GetSystemInfoFromCASL(string commandName, out string resultData)
        {
            try
            {
                object retValue = RunCaslGetCommand(commandName);
                // An empty result becomes "Not Detected". A null result throws on ToString and
                // takes the catch, which assigns the same text, so the out value is always set.
                resultData = string.IsNullOrEmpty(retValue.ToString()) ? "Not Detected" : retValue.ToString();
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'GetSystemInfoFromCASL' : " + ex.Message);
                resultData = "Not Detected";
            }
        }

        internal void GetSystemInformation()
        {
            try
            {
                // Writes straight into the backing fields through out parameters, and each lookup
                // falls back to "Not Detected" on its own.
                GetSystemInfoFromCASL("Platform.ModelName", out _productName);
                GetSystemInfoFromCASL("Platform.SKUNumber", out _productNumber);
                GetSystemInfoFromCASL("Platform.SerialNumber", out _serialNumber);
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'GetSystemInformation' : " + ex.Message);
            }
        }

        private bool RunningInTestMode()
        {
            bool retVal = false;
            try
            {
                // A relative name, resolved against the process's current directory.
                string testDataFile = "CTLabelTestData.xml";
                // Returns true only when test mode is on, the file exists and GetTestData parses
                // it.
                if (BT.GetTestModeInput() && File.Exists(testDataFile))
                {
                    retVal = GetTestData(testDataFile);
                }              
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'RunningInTestMode' : " + ex.Message);
            }
            
            return retVal;
        }

        private bool GetTestData(string testDataFile)
        {
            bool retVal = false;
            try
            {
                XmlDocument testDataDoc = new XmlDocument();
                testDataDoc.Load(testDataFile);
                XmlNodeList ctNumParent = testDataDoc.GetElementsByTagName("PrimaryCTLabel");
                XmlNodeList snParent = testDataDoc.GetElementsByTagName("PrimarySerialNumber");

                // A slot is filled and counted only when both its CT and serial tags are present.
                // Otherwise it keeps its placeholder, which the log lines below then show.
                if (ctNumParent != null && ctNumParent.Count > 0 && snParent != null && snParent.Count > 0)
                {
                    _numDetectedBatteries++;
                    _battery[0].CTNumber = ctNumParent[0].InnerText;
                    _battery[0].SerialNumber = snParent[0].InnerText;
                }
                BT.WriteDebugLogs("_battery[0].CTNumber: " + _battery[0].CTNumber);
                BT.WriteDebugLogs("_battery[0].SerialNumber: " + _battery[0].SerialNumber);

                ctNumParent = testDataDoc.GetElementsByTagName("SecondaryCTLabel");
                snParent = testDataDoc.GetElementsByTagName("SecondarySerialNumber");
                if (ctNumParent != null && ctNumParent.Count > 0 && snParent != null && snParent.Count > 0)
                {
                    _numDetectedBatteries++;
                    _battery[1].CTNumber = ctNumParent[0].InnerText;
                    _battery[1].SerialNumber = snParent[0].InnerText;
                }
                BT.WriteDebugLogs("_battery[1].CTNumber: " + _battery[1].CTNumber);
                BT.WriteDebugLogs("_battery[1].SerialNumber: " + _battery[1].SerialNumber);

                // Product fields get fixed test values whatever the file contains.
                _productName = "Test machine";
                _productNumber = "Test12345";
                _serialNumber = "SN_Test_123";

                // Success means the file parsed, even with no battery tags, so ReadSystemInfo
                // still skips the hardware read in that case.
                retVal = true;
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'GetTestData' : " + ex.Message);
            }
            
            return retVal;
        }
    }
}
