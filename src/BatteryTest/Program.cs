/*
 * Turns command-line options and a registry value into flags that choose which battery subtest
 * runs, keeps a timestamped debug log, and calls a late-bound library object through three
 * reflected methods whose failures become enReturnCode values. ParseCommandLineOptions has to run
 * first, because it sets DebugMode and DebugLogDirectory, which every later DebugPrint and
 * WriteDebugLogs call reads, and a -test= option loads the test input file while parsing. Once
 * that file loads, TestMode sends GetACPowerStatus, GetSupportedBatteryCount and GetBatteryInfo to
 * the file's data instead of WMI, Windows Forms power status or the library. The CASL_ fields must
 * be assigned before any wrapper or library-backed query is used. Two native libraries are
 * declared for P/Invoke, and ValidateSupportDlls checks the signatures on those same two files.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Security;
using System.Security.Permissions;
using System.Xml;
using Microsoft.Win32;
using PrimeCs.Security;


namespace BatteryTest
{
    partial class Program
    {

        /// <summary>
        /// Set only by -debug. It controls console output from DebugPrint and has no effect on the
        /// file log.
        /// </summary>
        private bool DebugMode;
        /// <summary>
        /// Becomes true only at the end of a successful ParseTestInputFile. While it is true, AC
        /// status, battery count and battery info come from the test file.
        /// </summary>
        private bool TestMode;
        private bool DumpXML;
        /// <summary>
        /// The subtest flags are set from -subtest= values, and more than one can be on.
        /// ParseCommandLineOptions turns StateTest on when ChargeTest, ACAdapterTest and
        /// CalibrationTest are all off.
        /// </summary>
        private bool ChargeTest;
        private bool StateTest;
        private bool ACAdapterTest;
        private bool CalibrationTest;
        /// <summary>
        /// Set by -powersource. It does not count toward the default that turns StateTest on.
        /// </summary>
        private bool PowerSourceTest;

        private ChargeControlSupport ChargeControlSupported;
        private uint SystemBatterySupport;
        /// <summary>
        /// Taken from -x= and stored in lowercase.
        /// </summary>
        private string XMLDirectory;
        /// <summary>
        /// Taken from -log= with its case kept, and accepted in user mode as well.
        /// </summary>
        private string BatteryXMLDirectory;
        /// <summary>
        /// Static path from -debuglog=. When null or empty, the log falls back to DefaultXMLPath.
        /// Any value containing ".log" is used as the log file name itself.
        /// </summary>
        public static string DebugLogDirectory;
        /// <summary>
        /// Static flag set by the registry value "on" or by -testmode. It is separate from
        /// TestMode, which only the test input file sets.
        /// </summary>
        public static bool TestModeInput;
        /// <summary>
        /// Latches to true after the first failed log write, and from then on WriteDebugLogs
        /// returns immediately.
        /// </summary>
        private bool AccessDenied;
        /// <summary>
        /// Recomputed at the start of every WriteDebugLogs call from DebugLogDirectory.
        /// </summary>
        private string DebuglogFileName;

        /// <summary>
        /// Filled by -test=. TestACStatus and TestChargeControl below are read from this file by
        /// ParseTestInputFile.
        /// </summary>
        private string TestInputFile;
        private bool TestACStatus;
        private ChargeControlSupport TestChargeControl;

        private ChargeTestStates CurrentState;
        /// <summary>
        /// Set from -batteryindex=. Because it is a byte, a value above 255 makes Convert.ToByte
        /// throw OverflowException.
        /// </summary>
        private byte User_Select_BatteryIndex;

        private uint ChargeTest_PercentTotal;

        /// <summary>
        /// The target instance and the three reflected methods used by the wrappers. If one is
        /// still unassigned when its wrapper runs, the NullReferenceException is caught and
        /// returned as e_GENERAL_EXCEPTION.
        /// </summary>
        private object CASL_ClassObject;
        private MethodInfo CASL_Get;
        private MethodInfo CASL_Set;
        private MethodInfo CASL_Execute;


        /// <summary>
        /// CharSet.Unicode marshals every string argument of these imports as a UTF-16 wide string.
        /// </summary>
        [DllImport("HpBwcDecode.dll", CharSet = CharSet.Unicode)]
        public static extern ushort SysDiagsBatteryGetCalibrationType(string Manufacturer, string SystemID);
        [DllImport("HpBwcDecode.dll", CharSet = CharSet.Unicode)]
        public static extern ushort SysDiagsBatteryGetWarrantyLength(string Manufacturer);
        [DllImport("HpBwcDecode.dll", CharSet = CharSet.Unicode)]
        public static extern ushort SysDiagsBatteryGetDesignCycleCount(string Manufacturer);
        /// <summary>
        /// Both logic entry points take the same battery info, AC flag, capacity and charge flags
        /// plus the battery count. The functional test also takes LowVoltageDisable and
        /// BatteryLowTemp, and each returns a 16-bit result.
        /// </summary>
        [DllImport("HpBLogic.dll", CharSet = CharSet.Unicode)]
        public static extern ushort HpBatteryFunctionalTestLogic(BatteryInfo BattInfo, bool ACPowerOn, ushort ChargeCapacity, bool ChargeTest, bool BatteryCharge, bool TempCharge, bool DeepDischarge, bool FullCharge, bool LowVoltageDisable, bool BatteryLowTemp, ushort BatteryCount);
        [DllImport("HpBLogic.dll", CharSet = CharSet.Unicode)]
        public static extern ushort HpBatteryChargeTestLogic(BatteryInfo BattInfo, bool ACPowerOn, ushort ChargeCapacity, bool ChargeTest, bool BatteryCharge, bool TempCharge, bool DeepDischarge, bool FullCharge, ushort BatteryCount);


        /// <summary>
        /// Opens the file read-only and sizes the buffer from the stream length, so the whole file
        /// is returned in one array. A missing file throws to the caller.
        /// </summary>
        internal static byte[] ReadFile(string fileName)
        {
            FileStream f = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            int size = (int)f.Length;
            byte[] data = new byte[size];
            size = f.Read(data, 0, size);
            f.Close();
            return data;
        }

        public bool GetTestModeInput()
        {
            return TestModeInput;
        }

        /// <summary>
        /// Writes to the console only when -debug was given. Callers that also want the message in
        /// the file log call WriteDebugLogs separately.
        /// </summary>
        private void DebugPrint(string Message)
        {
            if (DebugMode == true)
            {
                Console.WriteLine(Message);
            }
        }

        /// <summary>
        /// Appends one timestamped line to the debug log. Any failure while resolving the path is
        /// only printed, and a failure while writing disables all later logging through
        /// AccessDenied.
        /// </summary>
        public void WriteDebugLogs(string Message)
        {
            string debugLogDir = null;
            // After one failed write, every later message is dropped without touching the file
            // system.
            if (AccessDenied == true)
            {
                return;
            }

            // The log path is resolved again and the directory created again before each write.
            try
            {
                if (DebugLogDirectory != null)
                {

                    //check if debug log directory specified is actually a file
                    debugLogDir = DebugLogDirectory;
                    if (debugLogDir.Length != 0)
                    {
                        // The match is case-insensitive and can be anywhere in the value, so
                        // "C:\Logs\Run.LOG" is written to directly and no directory is created for
                        // it.
                        if (debugLogDir.ToLower().Contains(".log"))
                        {
                            DebuglogFileName = DebugLogDirectory;
                        }
                        else
                        {
                            // CreateDirectory also creates missing parent folders and does nothing
                            // when the folder already exists.
                            Directory.CreateDirectory(DebugLogDirectory);
                            if (!(DebugLogDirectory.Substring(DebugLogDirectory.Length - 1, 1).Equals('/')) &&
                                   !(DebugLogDirectory.Substring(DebugLogDirectory.Length - 1, 1).Equals('\\')))
                            {
                                debugLogDir = debugLogDir + "/";
                            }
                            DebuglogFileName = debugLogDir + "Debug.log";
                        }
                    }
                    else
                    {

                        // An empty -debuglog= value falls back the same way as an omitted one.
                        debugLogDir = DefaultXMLPath;
                        Directory.CreateDirectory(debugLogDir);
                        DebuglogFileName = debugLogDir + "Debug.log";
                    }
                }
                else
                {
                    debugLogDir = DefaultXMLPath;
                    Directory.CreateDirectory(debugLogDir);
                    DebuglogFileName = debugLogDir + "Debug.log";
                }
            }
            catch (Exception e)
            {
                // Only the message is shown here. DebuglogFileName keeps its previous value, which
                // is null on the first call, and the write below then throws and sets
                // AccessDenied.
                Console.WriteLine(e.Message);
            }


            try
            {
                FileStream fileStream;
                // An existing log is appended to, and a new one is created.
                if (File.Exists(DebuglogFileName))
                {
                    fileStream = new FileStream(DebuglogFileName, FileMode.Append, FileAccess.Write);

                }
                else
                {
                    fileStream = new FileStream(DebuglogFileName, FileMode.Create, FileAccess.Write);
                }
                StreamWriter logStreamWriter = new StreamWriter(fileStream);
                // The time part uses hyphens instead of colons, giving a form such as yyyy-MM-dd
                // HH-mm-ss before the message.
                logStreamWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + Message);
                logStreamWriter.Close();
                fileStream.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // Any exception here, from a denied path to a null file name, stops all further
                // logging for the rest of the run.
                AccessDenied = true;
                return;
            }
        }

        /// <summary>
        /// Calls the reflected Get method. MethodInfo.Invoke copies out-parameter values back into
        /// the argument array, which is why the result is read from args[1] after the call.
        /// </summary>
        private enReturnCode CaslCommandGetWrapper(string bstrCommandName, out object pVarOut)
        {
            try
            {
                object[] args = { bstrCommandName, null };
                CASL_Get.Invoke(CASL_ClassObject, args);
                pVarOut = args[1];

                return enReturnCode.e_OK;
            }
            catch (Exception Ex)
            {
                pVarOut = null;

                // TargetInvocationException wraps whatever the invoked method threw. Its HResult
                // with the sign bit cleared becomes the return code, so 0x80000034 turns into
                // 0x34, which callers then compare with enReturnCode members.
                if (Ex is TargetInvocationException)
                {
                    return (enReturnCode)((Ex.InnerException.HResult) & 0x7FFFFFFF);
                }

                // Only the Get wrapper limits this to the console. The Set and Execute wrappers
                // also write it to the file log.
                DebugPrint("CaslCommandGetWrapper threw an Exception: " + Ex.Message);

                if (Ex is OutOfMemoryException)
                {
                    return enReturnCode.e_OUT_OF_MEMORY;
                }

                return enReturnCode.e_GENERAL_EXCEPTION;
            }
        }

        /// <summary>
        /// Calls the reflected Set method with a name and a value. Nothing is read back, and errors
        /// map to codes exactly as in the Get wrapper.
        /// </summary>
        private enReturnCode CaslCommandSetWrapper(string bstrCommandName, object var)
        {
            try
            {
                object[] args = { bstrCommandName, var };
                CASL_Set.Invoke(CASL_ClassObject, args);

                return enReturnCode.e_OK;
            }
            catch (Exception Ex)
            {
                if (Ex is TargetInvocationException)
                {
                    return (enReturnCode)((Ex.InnerException.HResult) & 0x7FFFFFFF);
                }

                DebugPrint("CaslCommandSetWrapper threw an Exception: " + Ex.Message);
                WriteDebugLogs("CaslCommandSetWrapper threw an Exception: " + Ex.Message);

                if (Ex is OutOfMemoryException)
                {
                    return enReturnCode.e_OUT_OF_MEMORY;
                }

                return enReturnCode.e_GENERAL_EXCEPTION;
            }
        }

        /// <summary>
        /// Calls the reflected Execute method with a name and an input value. The output comes back
        /// through args[2], filled in by Invoke as an out parameter.
        /// </summary>
        private enReturnCode CaslCommandExecuteWrapper(string CommandName, object var, out object pVar)
        {
            try
            {
                object[] args = { CommandName, var, null };
                CASL_Execute.Invoke(CASL_ClassObject, args);

                pVar = args[2];

                return enReturnCode.e_OK;
            }
            catch (Exception Ex)
            {
                pVar = null;

                if (Ex is TargetInvocationException)
                {
                    return (enReturnCode)((Ex.InnerException.HResult) & 0x7FFFFFFF);
                }

                DebugPrint("CaslCommandExecuteWrapper threw an Exception: " + Ex.Message);
                WriteDebugLogs("CaslCommandExecuteWrapper threw an Exception: " + Ex.Message);

                if (Ex is OutOfMemoryException)
                {
                    return enReturnCode.e_OUT_OF_MEMORY;
                }

                return enReturnCode.e_GENERAL_EXCEPTION;
            }
        }

        /// <summary>
        /// Reads the registry test flag, then walks the arguments and sets fields. Afterwards it
        /// writes a log header, applies the StateTest default and logs which test started. "-?"
        /// prints usage and ends the process.
        /// </summary>
        private void ParseCommandLineOptions(string[] args)
        {
            string strAppOptions = null;

            string processName = Process.GetCurrentProcess().ProcessName;

            bool bUserMode = false;
            // Reads from the 32-bit registry view under Wow6432Node. Registry.GetValue returns
            // null when the key is missing, and the comparison with "on" ignores case.
            string TestMode_CuStr = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\MellaDor\\HPBRCU\\", "TestMode", null);
            if ((TestMode_CuStr != null) && (TestMode_CuStr.ToLower() == "on"))
            {
                TestModeInput = true;
            }
            // Under this process name, only -?, -log=, -debuglog= and -batteryindex= take effect.
            // All other arguments are only recorded for the log line.
            if (Process.GetCurrentProcess().ProcessName.Equals("HpBatteryCheck"))
            {
                bUserMode = true;
            }

            // Each argument is lowercased for matching and checked against every option in turn.
            // When an option repeats, the later argument overwrites the earlier value.
            foreach (string arg in args)
            {
                // In user mode the shorter list is printed and the process exits before the full
                // list.
                if (arg.ToLower().Equals("-?"))
                {
                    Console.WriteLine("Usage: " + processName + " [options]");
                    if (bUserMode)
                    {
                        Console.WriteLine("   -log=<directory>    Specify the directory to save Battery.xml");
                        Console.WriteLine("   -debuglog=<directory> Specify the directory to save test log");
                        Console.WriteLine("   -batteryindex=<#>   Select Battery Index to test (0-based)");
                        Environment.Exit(0);
                    }

                    Console.WriteLine("   -debug              Enable debug output");
                    Console.WriteLine("   -dumpXML            Dump raw XML data for batteries");
                    Console.WriteLine("   -x=<directory>      Specify the directory to dump raw XML data");
                    Console.WriteLine("   -log=<directory>    Specify the directory to save Battery.xml");
                    Console.WriteLine("   -testmode           retrieves Battery CT test value from CTLabelTestData.xml");
                    Console.WriteLine("   -subtest=<test>     Select \"StateTest\" (default), \"ChargeTest\" , \"ACAdapter\" or \"Calibration\"");
                    Console.WriteLine("   -powersource        Enable Power Source test, which contains StateTest, ChargeTest and ACAdapter test");
                    Console.WriteLine("   -debuglog=<directory> Specify the directory to save test log");
                    Console.WriteLine("   -test=<testfile>    Enable Battery Data Test File");
                    Console.WriteLine("   -batteryindex=<#>   Select Battery Index to test (0-based)");
                    Console.WriteLine("   ");

                    Console.WriteLine("  Charge Test Options");
                    Console.WriteLine("   -initcharge=<true/false>     Restart from beginning True (default) or False");
                    Console.WriteLine("   -cycles=<#>                  Number of charge cycles to execute");
                    Console.WriteLine("   -chargetimeout=<#>           Charge Timeout Failure in seconds");
                    Console.WriteLine("   -upperchargelevel=<#>        Upper Charge Level Percentage");
                    Console.WriteLine("   -lowerchargelevel=<#>        Lower Charge Level Percentage");
                    Console.WriteLine("   -upperparklevel=<#>          Upper Park Level Percentage");
                    Console.WriteLine("   -fullchargereset=<#>         Full Charge Reset Percentage");
                    Console.WriteLine("   -logfrequency=<#>            Battery Charge Data Log Frequency in seconds");
                    Console.WriteLine("   -failfullchargecapacity=<#>  Fail Full Charge Capacity Level");
                    Console.WriteLine("   -failcyclecount=<#>          Fail Cycle Count Level");
                    Environment.Exit(0);
                }
                // These three options are handled before the user-mode cutoff below, so they work
                // in both modes.
                if (arg.ToLower().StartsWith("-log="))
                {
                    BatteryXMLDirectory = arg.Substring(5);
                }
                if (arg.ToLower().StartsWith("-debuglog="))
                {
                    DebugLogDirectory = arg.Substring(10);
                }
                if (arg.ToLower().StartsWith("-batteryindex="))
                {
                    // The value starts right after the 14-character prefix, and a leading double
                    // quote there is skipped. "-batteryindex=1" gives Substring(14) = "1", so
                    // index 1. With no value, Substring(14, 1) throws ArgumentOutOfRangeException,
                    // which nothing here catches.
                    if (arg.Substring(14, 1) == "\"")
                    {
                        User_Select_BatteryIndex = Convert.ToByte(arg.Substring(15));
                    }
                    else
                    {
                        User_Select_BatteryIndex = Convert.ToByte(arg.Substring(14));
                    }
                    DebugPrint("Battery Test Battery Index: " + User_Select_BatteryIndex);
                }

                // In user mode the loop moves on to the next argument here, so every option below
                // is ignored.
                if (bUserMode)
                {
                    strAppOptions = strAppOptions + arg + " ";
                    continue;
                }

                if (arg.ToLower().StartsWith("-dumpxml"))
                {
                    DumpXML = true;
                }
                if (arg.ToLower().StartsWith("-x="))
                {
                    // Unlike -log=, this path is lowercased before it is stored.
                    XMLDirectory = arg.ToLower().Substring(3);
                }
                // Each subtest accepts both the bare value and the value wrapped in double quotes.
                if (arg.ToLower().Equals("-subtest=chargetest") || arg.ToLower().Equals("-subtest=\"chargetest\""))
                {
                    ChargeTest = true;
                }
                if (arg.ToLower().Equals("-subtest=statetest") || arg.ToLower().Equals("-subtest=\"statetest\""))
                {
                    StateTest = true;
                }
                if (arg.ToLower().Equals("-subtest=acadapter") || arg.ToLower().Equals("-subtest=\"acadapter\""))
                {
                    ACAdapterTest = true;
                }
                if (arg.ToLower().Equals("-subtest=calibration") || arg.ToLower().Equals("-subtest=\"calibration\""))
                {
                    CalibrationTest = true;
                }
                // The accepted forms are -powersource and the quoted -subtest="powersource".
                if (arg.ToLower().Equals("-powersource") || arg.ToLower().Equals("-subtest=\"powersource\""))
                {
                    PowerSourceTest = true;
                }
                if (arg.ToLower().Equals("-debug"))
                {
                    DebugMode = true;
                }
                // Sets only the static TestModeInput. TestMode itself is set by a successful
                // -test= file.
                if (arg.ToLower().Equals("-testmode"))
                {
                    TestModeInput = true;
                }
                // The file path is lowercased and parsed right away. A -debug or -debuglog= option
                // only affects this parse's output if it comes earlier on the command line.
                if (arg.ToLower().StartsWith("-test="))
                {
                    TestInputFile = arg.ToLower().Substring(6);
                    ParseTestInputFile();
                }
                // Only true or false, bare or quoted, are recognised. Any other value leaves
                // ChargeTest_Init as it was.
                if (arg.ToLower().Equals("-initcharge=true") || arg.ToLower().Equals("-initcharge=\"true\""))
                {
                    ChargeTest_Init = true;
                    DebugPrint("Charge Test: Init");
                }
                if (arg.ToLower().Equals("-initcharge=false") || arg.ToLower().Equals("-initcharge=\"false\""))
                {
                    ChargeTest_Init = false;
                    DebugPrint("Charge Test: Resuming Test");
                }
                // Every numeric option follows this pattern, and the offset equals the prefix
                // length: "-cycles=" is 8 characters, so "-cycles=3" gives Substring(8) = "3". A
                // value such as "-5" or "abc" makes Convert.ToUInt32 throw OverflowException or
                // FormatException.
                if (arg.ToLower().StartsWith("-cycles="))
                {
                    if (arg.Substring(8, 1) == "\"")
                    {
                        ChargeTest_CycleCount = Convert.ToUInt32(arg.Substring(9));
                    }
                    else
                    {
                        ChargeTest_CycleCount = Convert.ToUInt32(arg.Substring(8));
                    }
                    DebugPrint("Charge Test Cycle Count: " + ChargeTest_CycleCount);
                }
                if (arg.ToLower().StartsWith("-chargetimeout="))
                {
                    if (arg.Substring(15, 1) == "\"")
                    {
                        ChargeTest_ChargeTimeout = Convert.ToUInt32(arg.Substring(16));
                    }
                    else
                    {
                        ChargeTest_ChargeTimeout = Convert.ToUInt32(arg.Substring(15));
                    }
                    DebugPrint("Charge Test Charge Timeout: " + ChargeTest_ChargeTimeout);
                }
                if (arg.ToLower().StartsWith("-upperchargelevel="))
                {
                    if (arg.Substring(18, 1) == "\"")
                    {
                        ChargeTest_UpperChargeLevel = Convert.ToUInt32(arg.Substring(19));
                    }
                    else
                    {
                        ChargeTest_UpperChargeLevel = Convert.ToUInt32(arg.Substring(18));
                    }
                    DebugPrint("Charge Test Upper Charge Level: " + ChargeTest_UpperChargeLevel);
                }
                if (arg.ToLower().StartsWith("-lowerchargelevel="))
                {
                    if (arg.Substring(18, 1) == "\"")
                    {
                        ChargeTest_LowerChargeLevel = Convert.ToUInt32(arg.Substring(19));
                    }
                    else
                    {
                        ChargeTest_LowerChargeLevel = Convert.ToUInt32(arg.Substring(18));
                    }
                    DebugPrint("Charge Test Lower Charge Level: " + ChargeTest_LowerChargeLevel);
                }
                if (arg.ToLower().StartsWith("-upperparklevel="))
                {
                    if (arg.Substring(16, 1) == "\"")
                    {
                        ChargeTest_UpperParkValue = Convert.ToUInt32(arg.Substring(17));
                    }
                    else
                    {
                        ChargeTest_UpperParkValue = Convert.ToUInt32(arg.Substring(16));
                    }
                    DebugPrint("Charge Test Upper Park Level: " + ChargeTest_UpperParkValue);
                }
                // This option is accepted here even though the usage text does not list it.
                if (arg.ToLower().StartsWith("-lowerparklevel="))
                {
                    if (arg.Substring(16, 1) == "\"")
                    {
                        ChargeTest_LowerParkValue = Convert.ToUInt32(arg.Substring(17));
                    }
                    else
                    {
                        ChargeTest_LowerParkValue = Convert.ToUInt32(arg.Substring(16));
                    }
                    DebugPrint("Charge Test Lower Park Level: " + ChargeTest_LowerParkValue);
                }
                if (arg.ToLower().StartsWith("-fullchargereset="))
                {
                    if (arg.Substring(17, 1) == "\"")
                    {
                        ChargeTest_FullChargeReset = Convert.ToUInt32(arg.Substring(18));
                    }
                    else
                    {
                        ChargeTest_FullChargeReset = Convert.ToUInt32(arg.Substring(17));
                    }
                    DebugPrint("Charge Test Full Charge Reset: " + ChargeTest_FullChargeReset);
                }
                if (arg.ToLower().StartsWith("-logfrequency="))
                {
                    if (arg.Substring(14, 1) == "\"")
                    {
                        ChargeTest_LogFrequency = Convert.ToUInt32(arg.Substring(15));
                    }
                    else
                    {
                        ChargeTest_LogFrequency = Convert.ToUInt32(arg.Substring(14));
                    }
                    DebugPrint("Charge Test Log Frequency: " + ChargeTest_LogFrequency);
                }
                // "-failfullchargecapacity=" is 24 characters long, so the value starts at index
                // 24, or at 25 when a quote follows the equals sign.
                if (arg.ToLower().StartsWith("-failfullchargecapacity="))
                {
                    if (arg.Substring(24, 1) == "\"")
                    {
                        ChargeTest_FailFullChargeCapacity = Convert.ToUInt32(arg.Substring(25));
                    }
                    else
                    {
                        ChargeTest_FailFullChargeCapacity = Convert.ToUInt32(arg.Substring(24));
                    }
                    DebugPrint("Charge Test Fail Full Charge Capacity: " + ChargeTest_FailFullChargeCapacity);
                }
                if (arg.ToLower().StartsWith("-failcyclecount="))
                {
                    if (arg.Substring(16, 1) == "\"")
                    {
                        ChargeTest_FailCycleCount = Convert.ToUInt32(arg.Substring(17));
                    }
                    else
                    {
                        ChargeTest_FailCycleCount = Convert.ToUInt32(arg.Substring(16));
                    }
                    DebugPrint("Charge Test Fail Cycle Count: " + ChargeTest_FailCycleCount);
                }
                // strAppOptions starts as null, and C# concatenation treats null as an empty
                // string, so the first argument simply begins the list.
                strAppOptions = strAppOptions + arg + " ";
            }

            // The header is written only after the loop, so it goes to the log location chosen by
            // -debuglog=. Log calls made earlier, such as those from a -test= parse, may use the
            // default path.
            WriteDebugLogs("--------------------------------------");
            WriteDebugLogs(processName + "： " + BatteryTestVersion);
            WriteDebugLogs("Load options: " + processName + ".exe " + strAppOptions);
            // PowerSourceTest is not part of this check, so -powersource on its own also turns
            // StateTest on.
            if ((ChargeTest != true) &&
                (ACAdapterTest != true) &&
                 (CalibrationTest != true))
            {
                StateTest = true;
            }

            // Only one start message is logged, chosen in the order power source, AC adapter,
            // calibration, and otherwise the generic battery message. A charge test alone
            // therefore logs "Battery Test Started".
            if (PowerSourceTest == true)
            {
                DebugPrint("Power Source Test Started");
                WriteDebugLogs("Power Source Test Started");
            }
            else if (ACAdapterTest == true)
            {
                DebugPrint("AC Adapter Test Started");
                WriteDebugLogs("AC Adapter Test Started");
            }
            else if (CalibrationTest == true)
            {
                DebugPrint("Battery Calibration Test Started");
                WriteDebugLogs("Battery Calibration Test Started");
            }
            else
            {
                DebugPrint("Battery Test Started");
                WriteDebugLogs("Battery Test Started");
            }

        }

        private const ushort BATT_STATUS_OVER_CHARGED_ALARM = 0x8000;
        private const ushort BATT_STATUS_OVER_TEMP_ALARM = 0x1000;
        public const int BAT_MANUF_SIGNATURE_BYTE1 = 0x2D; // '-' 
        public const int BAT_MANUF_SIGNATURE_BYTE2 = 0x41; // 'A' 
        public const byte BAT_CTLABEL_SIGNATURE_BYTE1 = 0x00;
        public const byte BAT_CTLABEL_SIGNATURE_BYTE2 = 0x01;
        /// <summary>
        /// The first string is the second and third joined by "=".
        /// </summary>
        public const string ANTI_COUNTERFEIT_BATTERY_STRING_1 = "HRDWFEATS=NONHPBATDET:1";
        public const string ANTI_COUNTERFEIT_BATTERY_STRING_2 = "HRDWFEATS";
        public const string ANTI_COUNTERFEIT_BATTERY_STRING_3 = "NONHPBATDET:1";

        /// <summary>
        /// Loads the test input file and reads its AC status and charge-control value. Each device
        /// element with instance "1", "2" or "3" is stored as battery slot 0, 1 or 2, and TestMode
        /// is switched on.
        /// </summary>
        private void ParseTestInputFile()
        {
            DebugPrint("Using Test Input File: " + TestInputFile);
            WriteDebugLogs("Using Test Input File: " + TestInputFile);

            XmlDocument BatteryXmlData;
            try
            {
                BatteryXmlData = new XmlDocument();
                // If the load fails, the error is logged and the method returns. TestMode and the
                // test data stay as they were.
                BatteryXmlData.Load(TestInputFile);
            }
            catch (Exception Ex)
            {
                DebugPrint("Reading Test Input File threw an Exception: " + Ex.Message);
                WriteDebugLogs("Reading Test Input File threw an Exception: " + Ex.Message);
                return;
            }

            XmlNodeList ACStatusNode = BatteryXmlData.GetElementsByTagName("ACStatus");
            // Only the load is guarded. A missing ACStatus element makes ACStatusNode[0] null and
            // the NullReferenceException reaches the caller, and Convert.ToBoolean accepts only
            // "true" or "false", ignoring case.
            this.TestACStatus = Convert.ToBoolean(ACStatusNode[0].InnerText);

            XmlNodeList ChargeControlNode = BatteryXmlData.GetElementsByTagName("ChargeControl");
            // The integer is cast to the enum without a range check, so a number with no matching
            // member is still stored.
            this.TestChargeControl = (ChargeControlSupport)Convert.ToInt32(ChargeControlNode[0].InnerText);

            XmlNodeList deviceNodes = BatteryXmlData.GetElementsByTagName("device");
            foreach (XmlNode device in deviceNodes)
            {
                // A device without an instance attribute, or with any other value, is skipped. A
                // later device with the same instance replaces the earlier one.
                if (device.Attributes["instance"] != null)
                {
                    if (device.Attributes["instance"].Value.Equals("1"))
                    {
                        DebugPrint("Found Battery 0 test data");
                        WriteDebugLogs("Found Battery 0 test data");
                        this.TestBatteryXmlData[0] = new XmlDocument();
                        // LoadXml needs exactly one root element, so a device must contain a
                        // single child element for its inner markup to load.
                        this.TestBatteryXmlData[0].LoadXml(device.InnerXml);
                    }
                    else if (device.Attributes["instance"].Value.Equals("2"))
                    {
                        DebugPrint("Found Battery 1 test data");
                        WriteDebugLogs("Found Battery 1 test data");
                        this.TestBatteryXmlData[1] = new XmlDocument();
                        this.TestBatteryXmlData[1].LoadXml(device.InnerXml);
                    }
                    else if (device.Attributes["instance"].Value.Equals("3"))
                    {
                        DebugPrint("Found Battery 2 test data");
                        WriteDebugLogs("Found Battery 2 test data");
                        this.TestBatteryXmlData[2] = new XmlDocument();
                        this.TestBatteryXmlData[2].LoadXml(device.InnerXml);
                    }
                }
            }

            // Reached only when the file loaded. Battery slots without a matching device stay
            // null, and GetBatteryInfo reports those as having no info.
            this.TestMode = true;
        }

        /// <summary>
        /// Returns the Product property of the first Win32_BaseBoard instance that has one, or null
        /// when none does.
        /// </summary>
        public string GetSystemID()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_BaseBoard");
            foreach (ManagementObject obj in searcher.Get())
            {
                PropertyDataCollection properties = obj.Properties;
                if (properties["Product"].Value != null)
                {
                    return properties["Product"].Value.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the signing certificate from the file's bytes and checks that its subject's common
        /// name begins with a fixed company name. Any exception, such as an unreadable or unsigned
        /// file or a subject too short for Substring, is logged and gives false.
        /// </summary>
        private bool ValidateFileIsSignedByHP(string SignedFile)
        {
            try
            {
                X509Certificate2 cert2 = new X509Certificate2();
                string CompanyName = "NA";
                byte[] data2 = ReadFile(SignedFile);
                cert2.Import(data2);
                string CompanyNamePattern = "CN=";
                string SubjectNameString = cert2.Subject.ToString();
                // Subject.ToString() is the full distinguished name. As many characters as the
                // company name has are kept after the first "CN=", and Substring throws if fewer
                // remain, which lands in the catch block.
                int CompanyNameIndex = SubjectNameString.IndexOf(CompanyNamePattern);
                // When the subject has no "CN=", CompanyName stays "NA" and the check fails.
                if (CompanyNameIndex != -1)
                {
                    CompanyName = SubjectNameString.Substring(CompanyNameIndex + 3, "IXVEVO Inc.".Length);
                }
                if (cert2 != null)
                {
                    if (CompanyName.Equals("IXVEVO Inc."))
                    {
                        DebugPrint("File " + SignedFile + " is signed by IXVEVO!");
                        return true;
                    }
                    else{
                        DebugPrint("File " + SignedFile + " is NOT signed by IXVEVO!");
                    }
                }
                else
                {
                    DebugPrint("File " + SignedFile + " is NOT digitally signed!");
                }
            }
            catch
            {
                DebugPrint("File " + SignedFile + " is NOT digitally signed!");
                WriteDebugLogs("File " + SignedFile + " is NOT digitally signed!");
            }
            return false;
        }
        /// <summary>
        /// Looks for both native libraries in the folder of the executing assembly. Each one must
        /// pass both the embedded-signature check and the company-name check, and the first failure
        /// returns false without running the remaining checks.
        /// </summary>
        private bool ValidateSupportDlls()
        {
            string AppDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!DigitalSignatureVerification.VerifyEmbeddedSignature(AppDirectory + "\\HpBwcDecode.dll"))
            {
                return false;
            }

            if (!ValidateFileIsSignedByHP(AppDirectory + "\\HpBwcDecode.dll"))
            {
                return false;
            }

            if (!DigitalSignatureVerification.VerifyEmbeddedSignature(AppDirectory + "\\HpBLogic.dll"))
            {
                return false;
            }

            if (!ValidateFileIsSignedByHP(AppDirectory + "\\HpBLogic.dll"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// In test mode this returns the ACStatus from the test file. Otherwise only
        /// PowerLineStatus.Offline counts as no AC, so Online and Unknown both return true.
        /// </summary>
        private bool GetACPowerStatus()
        {
            if (TestMode == true)
            {
                return TestACStatus;
            }

            if (System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads and logs Casl.Version and then Casl.FileVersion, stopping with false at the first
        /// read that does not return e_OK.
        /// </summary>
        private bool GetCASLVersionInfo()
        {
            enReturnCode retCode;
            object objValue;

            retCode = CaslCommandGetWrapper("Casl.Version", out objValue);
            if (retCode != enReturnCode.e_OK)
            {
                DebugPrint("Get(Casl.Version) Failed with code " + retCode);
                WriteDebugLogs("Get(Casl.Version) Failed with code " + retCode);
                return false;
            }
            string CaslVersion = objValue.ToString();
            DebugPrint("CASL Version: " + CaslVersion);
            WriteDebugLogs("CASL Version: " + CaslVersion);

            retCode = CaslCommandGetWrapper("Casl.FileVersion", out objValue);
            if (retCode != enReturnCode.e_OK)
            {
                DebugPrint("Get(Casl.FileVersion) Failed with code " + retCode);
                WriteDebugLogs("Get(Casl.FileVersion) Failed with code " + retCode);
                return false;
            }
            string CaslFileVersion = objValue.ToString();
            DebugPrint("CASL File Version: " + CaslFileVersion);
            WriteDebugLogs("CASL File Version: " + CaslFileVersion);
            return true;
        }

        /// <summary>
        /// Reads SmartAdapter.Status into the ref parameter. If the read fails, the parameter is
        /// left unchanged and false is returned.
        /// </summary>
        private bool GetSmartAdapterStatus(ref uint ACAdapterStatus)
        {
            enReturnCode retCode;
            object objValue;

            retCode = CaslCommandGetWrapper("SmartAdapter.Status", out objValue);
            if (retCode != enReturnCode.e_OK)
            {
                DebugPrint("Get(SmartAdapter.Status) Failed with code " + retCode);
                WriteDebugLogs("Get(SmartAdapter.Status) Failed with code " + retCode);
                return false;
            }

            // The status is stored before it is judged, so for values 2, 3 and 4 the caller gets
            // false along with the status that caused it. Every other value returns true.
            ACAdapterStatus = Convert.ToUInt32(objValue);
            DebugPrint("Smart Adapter Status : " + ACAdapterStatus);
            WriteDebugLogs("Smart Adapter Status : " + ACAdapterStatus);
            switch (ACAdapterStatus)
            {
                case 0x2:
                case 0x3:
                case 0x4:
                    return false;
            }
            return true;
        }

        // Returns number of Battery Packs (both builtin and detachable(s)) 
        private uint GetSupportedBatteryCount()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_PnPEntity");
            ManagementObjectCollection collection = searcher.Get();
            uint Count;

            if (TestMode == true)
            {
                // In test mode the count is always 2, whatever the test file contains.
                return 2;
            }
            Count = 0;
            foreach (ManagementObject obj in collection)
            {
                PropertyDataCollection properties = obj.Properties;
                if (properties["DeviceID"].Value != null)
                {
                    if (properties["DeviceID"].Value.ToString().Contains("PNP0C0A"))
                    {
                        Count++;
                    }
                }
            }
            return Count;
        }

        /// <summary>
        /// Fetches one battery's info as a string or object in DataOut and converts the library's
        /// result into an ErrorCode value. DataOut stays null on every failure.
        /// </summary>
        private uint GetBatteryInfo(byte BatteryIndex, out object DataOut)
        {
            DataOut = null;

            if (TestMode == true)
            {
                // Only indexes 0 to 2 have test slots. Any other index, or a slot the test file
                // did not fill, returns ErrorBatteryNoInfo.
                if ((BatteryIndex == 0) && (TestBatteryXmlData[0] != null))
                {
                    DataOut = TestBatteryXmlData[0].InnerXml;
                    return (uint)ErrorCode.ErrorSuccess;
                }
                else if ((BatteryIndex == 1) && (TestBatteryXmlData[1] != null))
                {
                    DataOut = TestBatteryXmlData[1].InnerXml;
                    return (uint)ErrorCode.ErrorSuccess;
                }
                else if ((BatteryIndex == 2) && (TestBatteryXmlData[2] != null))
                {
                    DataOut = TestBatteryXmlData[2].InnerXml;
                    return (uint)ErrorCode.ErrorSuccess;
                }
                else
                {
                    return (uint)ErrorCode.ErrorBatteryNoInfo;
                }
            }

            enReturnCode retCode;
            // The byte index is boxed and passed straight to the Execute command "Battery.Info".
            retCode = CaslCommandExecuteWrapper("Battery.Info", BatteryIndex, out DataOut);
            if (retCode == enReturnCode.e_OK)
            {
                return (uint)ErrorCode.ErrorSuccess;
            }
            else if (retCode == enReturnCode.e_INVALID_HP_SIGNATURE)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex + " Failed due to Invalid IXVEVO Signature.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex + " Failed due to Invalid IXVEVO Signature.");
                return (uint)ErrorCode.ErrorBatteryNoInfo;
            }
            else if (retCode == enReturnCode.e_BIOS_INVALID_COMMAND_PARAM)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex + " Failed (0x6) - No Battery Present.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex + " Failed (0x6) - No Battery Present.");
                return (uint)ErrorCode.ErrorBatteryNotPresent;                   // Battery is not present
            }
            else if (retCode == enReturnCode.e_BIOS_BATTERY_NOT_PRESENT)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex + " Failed (0x34) - No Battery Present.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex + " Failed (0x34) - No Battery Present.");
                return (uint)ErrorCode.ErrorBatteryNotPresent;                   // Battery is not present
            }
            else if (retCode == enReturnCode.e_BIOS_BATTERY_CONTROLLER_OPERATION_IN_PROGRESS)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex + " Failed (0x36) - Battery Busy.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex + " Failed (0x36) - Battery Busy.");
                return (uint)ErrorCode.ErrorBatteryBusy;
            }
            else if (retCode == enReturnCode.e_BIOS_BATTERY_NOT_COMMUNICATING)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex + " Failed (0x37) - Battery Not Communicating.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex + " Failed (0x37) - Battery Not Communicating.");
                return (uint)ErrorCode.ErrorBatteryNotCommunicating;
            }

            // Any other non-OK code, including the wrapper's e_GENERAL_EXCEPTION and
            // e_OUT_OF_MEMORY, is logged and reported as no info.
            DebugPrint("Execute(Battery.Info) Index " + BatteryIndex + " Call Failed: " + retCode);
            WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex + " Call Failed: " + retCode);
            return (uint)ErrorCode.ErrorBatteryNoInfo;
        }
    }
}
