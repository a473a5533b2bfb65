using IXVEVO.BRCU;
using System;
using System.Linq;
using System.Xml;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BatteryTest
{
    partial class Program
    {
        private string BatteryTestVersion = "1.18.0.0";

        private enum ChargeControlSupport
        {
            Failed = -1,
            NotSupported = 0,
            Supported = 1,
            Unknown = 2
        };

        private enum ChargeControl : byte
        {
            Normal = 0x00,
            ForcedCharge = 0x01,
            ForcedDischarge = 0x02,
            TrickleCharge = 0x03,
            IdleState = 0x04,
            NotPresent = 0xFF
        };

        private bool[] HPBatteryCounterfeit = new bool[3];

        // Application Error Codes
        private enum BatteryTestErrorCodes
        {
            ERROR_DLL_SIGNING = 831000, // One or more support dll is not signed
            ERROR_CHARGETEST_AC_REQUIRED = 831001, // PowerCord connection required for test
            ERROR_CHARGETEST_MULTICHARGE_REQUIRED = 831002, // Dock or additional battery slot required for test
            ERROR_CHARGETEST_BATTERY_ALARM = 831003, // Battery alarm - Cannot run test
            ERROR_CHARGETEST_CYCLE_COUNT_FAILURE = 831004, // Battery exceeds maximum cycle count
            ERROR_CHARGETEST_FULL_CHARGE_CAPACITY_FAILURE = 831005, // Battery maximum capacity too low
            ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE = 831006, // Failed to set battery in MIL discharge state
            ERROR_CHARGETEST_FORCED_CHARGE_FAILURE = 831007, // Failed to set batter in MIL charge state
            ERROR_CHARGETEST_NORMAL_OPERATION_FAILURE = 831008, // Failed to clear MIL control
            ERROR_CHARGETEST_CHARGE_TIMEOUT = 831009, // Battery did not charge to proper value before timeout expired
            ERROR_CHARGETEST_AC_NORMAL_FAILURE = 831010, // Failed to clear MIL control
            ERROR_CHARGETEST_AC_DISABLE_FAILURE = 831011, // Failed to clear MIL control
            ERROR_STATETEST_FAILURE = 831012, // One or more battery state test failed
            ERROR_CHARGETEST_INVALID_BATTERY_INDEX = 831013, // Invalid battery ID detected
            ERROR_ACADAPTERTEST_AC_REQUIRED = 831014, // AC power required to get smartadapter status
            ERROR_ACADAPTERTEST_UNSUPPORTED = 831015, // AC adapter is not HP Smart
            ERROR_ACADAPTERTEST_NOT_FUNCTIONING = 831016, // AC power is less than the rated watts
            ERROR_ACADAPTERTEST_LOW_POWER_RATING = 831017, // AC adapter voltage is lower than required for battery charge
            ERROR_ACADAPTERTEST_POWER_RATING_TOO_SMALL = 831018, // AC Adapter does not have enough wattage to meet system requirements
            ERROR_CHARGETEST_NOT_SUPPORTED = 831019, // Charge control not supported
            ERROR_CALIBRATIONTEST_AC_REQUIRED = 831020, // PowerCord connection required for test
            ERROR_CALIBRATIONTEST_MULTICHARGE_REQUIRED = 831021, // Dock or additional battery slot required for test
            ERROR_CALIBRATIONTEST_INVALID_BATTERY_INDEX = 831022, // Battery index is invalid
            ERROR_CALIBRATIONTEST_NOT_SUPPORTED = 831023, // Calibration test is not supported
            ERROR_CALIBRATIONTEST_FORCED_CHARGE_FAILURE = 831024, // Battery Forced Charge Failed
            ERROR_CALIBRATIONTEST_AC_NORMAL_FAILURE = 831025, // Battery Normal Operation Failed
            ERROR_CALIBRATIONTEST_AC_DISABLE_FAILURE = 831026, // Battery Removal Failure
            ERROR_CALIBRATIONTEST_CHARGE_TIMEOUT = 831027, // Battery Reached the specified charge timeout period
            ERROR_CALIBRATIONTEST_BATTERY_ALARM = 831028, // Battery Alarm Detected
            ERROR_CALIBRATIONTEST_NORMAL_OPERATION_FAILURE = 831029, // Battery Normal Operation Failure
            ERROR_CALIBRATIONTEST_FORCED_DISCHARGE_FAILURE = 831030, // Battery Forced Discharge Failure
            ERROR_CHARGE_TEST_LIMIT_EXCEED = 831031, // Battery reached the charge test limit
            ERROR_CHARGE_CONTROL_FAILED = 831032, // Forced charge could not be set for the battery
        }

        /// <summary>
        /// Results of the battery reads. ErrorSuccess equals enReturnCode.e_OK; 96 marks a slot
        /// with no battery.
        /// </summary>
        private enum ErrorCode
        {
            ErrorSuccess = 0,
            ErrorBatteryNotPresent = 96,
            ErrorBatteryNoInfo = 97,
            ErrorBatteryBusy = 98,
            ErrorBatteryNotCommunicating = 99
        }

        /// <summary>
        /// Charge-control indexes: the batteries, and 99 for the AC side.
        /// </summary>
        private static class BatteryIndex
        {
            public const byte BOTH = 0;
            public const byte INTERNAL = 1;
            public const byte EXTERNAL = 2;
            public const byte PLATFORM = 99;
        }

        private enum enReturnCode
        {
            e_OK = 0,
            e_BIOS_DATA_PENDING = 1,
            e_BIOS_INVALID_SIGNATURE = 2,
            e_BIOS_INVALID_COMMAND_VALUE = 3,
            e_BIOS_INVALID_COMMAND_TYPE = 4,
            e_BIOS_INVALID_DATA_SIZE = 5,
            e_BIOS_INVALID_COMMAND_PARAM = 6,
            e_BIOS_SECURE_ENCRYPTED_REQUIRED = 7,
            e_BIOS_NO_SECURE_SESSION_ESTABLISHED = 8,
            e_BIOS_SECURE_SESSION_ALREADY_ESTABLISHED = 9,
            e_BIOS_SECURE_SESSION_FAILED = 10,
            e_BIOS_AUTH_FAILED = 11,
            e_BIOS_INVALID_USER_NAME = 12,
            e_BIOS_HARDWARE_ERROR = 13,
            e_BIOS_INVALID_ADMIN_PASSWORD = 14,
            e_BIOS_INVALID_NUMBER_BYTES_TO_OR_FROM_FLASH = 15,
            e_BIOS_FLASH_INVALID_OFFSET_READ_OR_WRITE = 16,
            e_BIOS_FLASH_INVALID_INTERFACE_VERSION = 17,
            e_BIOS_FLASH_INVALID_CHECKSUM = 18,
            e_BIOS_FLASH_IN_PROGRESS = 19,
            e_BIOS_FLASH_IN_PROGRESS_NOT_SET = 20,
            e_BIOS_OTHER_ERROR = 28,
            e_BIOS_THEFT_RECOVERY_KEY_ACTIVATED = 32,
            e_BIOS_THEFT_RECOVERY_KEY_INVALID = 33,
            e_BIOS_THEFT_RECOVERY_RETRY_COUNT_EXCEEDED = 34,
            e_BIOS_THEFT_RECOVERY_KEY_DOES_NOT_MATCH = 35,
            e_BIOS_USER_EXIST = 36,
            e_BIOS_USER_NOT_PRESENT = 37,
            e_BIOS_AUTH_NEXT_DOMAIN_POLICY_NOT_SET = 38,
            e_BIOS_DOMAIN_NOT_ENABLED = 39,
            e_BIOS_ADMIN_PASSWORD_VIOLATES_POLICY = 40,
            e_BIOS_PASSWORD_NOT_VALID = 41,
            e_BIOS_AUTH_NEXT_TOKEN_POLICY_NOT_SET = 48,
            e_BIOS_HP_SPAREKEY_OVERRIDE_NOT_SET = 49,
            e_BIOS_USER_COUNT_EXCEEDED = 50,
            e_BIOS_KEYBOARD_LAYOUT_NOT_SUPPORTED = 51,
            e_BIOS_BATTERY_NOT_PRESENT = 52,
            e_BIOS_BATTERY_CONTROLLER_UNABLE_TO_PERFORM_COMMAND = 53,
            e_BIOS_BATTERY_CONTROLLER_OPERATION_IN_PROGRESS = 54,
            e_BIOS_BATTERY_NOT_COMMUNICATING = 55,
            e_BIOS_ADMIN_PASSWORD_NOT_SET = 56,
            e_BIOS_PEAK_POWER_PERIOD_OVERLAP = 57,
            e_BIOS_EC_ALREADY_ACTIVE = 64,
            e_BIOS_EC_TIMEOUT = 65,
            e_BIOS_RSE_KEY_NOT_EXIST = 66,
            e_BIOS_RSE_PERM_DISABLE = 67,
            e_BIOS_RSE_INFO_MISSING = 68,
            e_BIOS_RSE_LOG_NOT_EXIST = 69,
            e_BIOS_WMI_NOT_SUPPORTED = 254,


            e_INTERNAL_ERROR_BASE = 4096,
            e_GENERAL_EXCEPTION = (e_INTERNAL_ERROR_BASE + 1),
            e_INVALID_COMMAND = (e_INTERNAL_ERROR_BASE + 2),
            e_INVALID_XML = (e_INTERNAL_ERROR_BASE + 3),
            e_INVALID_HP_SIGNATURE = (e_INTERNAL_ERROR_BASE + 5),
            e_INVALID_PARAMETER = (e_INTERNAL_ERROR_BASE + 6),
            e_NODE_NOT_FOUND = (e_INTERNAL_ERROR_BASE + 7),
            e_ACCESS_DENIED = (e_INTERNAL_ERROR_BASE + 8),
            e_VALUE_OUT_OF_RANGE = (e_INTERNAL_ERROR_BASE + 9),
            e_PROCESS_MUST_BE_ELEVATED = (e_INTERNAL_ERROR_BASE + 10),
            e_NULL_VALUE = (e_INTERNAL_ERROR_BASE + 11),
            e_MISSING_COMPONENT = (e_INTERNAL_ERROR_BASE + 12),
            e_EVENT_REGISTERED_AS_SHARED = (e_INTERNAL_ERROR_BASE + 13),
            e_EVENT_REGISTERED_AS_EXCLUSIVE = (e_INTERNAL_ERROR_BASE + 14),
            e_EVENT_ALREADY_REGISTERED = (e_INTERNAL_ERROR_BASE + 15),
            e_EVENT_NOT_REGISTERED = (e_INTERNAL_ERROR_BASE + 16),
            e_NOTIFICATION_FAILED = (e_INTERNAL_ERROR_BASE + 17),
            e_DATA_NOT_AVAILABLE = (e_INTERNAL_ERROR_BASE + 18),
            e_NOT_SUPPORTED = (e_INTERNAL_ERROR_BASE + 19),
            e_OUT_OF_MEMORY = (e_INTERNAL_ERROR_BASE + 20),
            e_CALLER_NOT_CASL = (e_INTERNAL_ERROR_BASE + 21),
            e_INSUFFICIENT_SPACE_FOR_HP_TOOLS = (e_INTERNAL_ERROR_BASE + 22),
            e_TOO_MANY_PARTITIONS_FOR_HP_TOOLS = (e_INTERNAL_ERROR_BASE + 23),
            e_ONLY_MBR_PARTITIONS_SUPPORTED_FOR_HP_TOOLS = (e_INTERNAL_ERROR_BASE + 24),
            e_MOUNT_SUCCESSFUL_BUT_NO_DRIVE_LETTER = (e_INTERNAL_ERROR_BASE + 25),
            e_NO_HP_TOOLS_PARTITION_EXISTS = (e_INTERNAL_ERROR_BASE + 26),
            e_READ_FAILURE = (e_INTERNAL_ERROR_BASE + 27),
            e_WRITE_FAILURE = (e_INTERNAL_ERROR_BASE + 28),
            e_NO_DEVICE = (e_INTERNAL_ERROR_BASE + 29),
            e_INVALID_PAGE = (e_INTERNAL_ERROR_BASE + 30),
            e_PAGE_LOCKED = (e_INTERNAL_ERROR_BASE + 31),
            e_UNKNOWN = (e_INTERNAL_ERROR_BASE + 255)
        }

        /// <summary>
        /// Battery Information Structures
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct ChargeCommand
        {
            [FieldOffset(0)]
            public byte SelectedBattery;
            [FieldOffset(1)]
            public byte Command;
            [FieldOffset(2)]
            public short Reserved;

            [FieldOffset(0)]
            public uint Input;
        };

        /// <summary>
        /// Battery Control/Charge State Descriptions
        /// </summary>
        private enum ChargeTestStates : byte
        {
            InitialState = 0x00,
            ChargingState = 0x01,
            DischargingState = 0x02,
            ParkingState = 0x03
        };

        /// <summary>
        /// Peripheral Battery Information for BatteryTest
        /// </summary>
        private struct BatteryData
        {
            public bool Present;
            public ushort WarrantyLength;
            public ushort CalibrationType;
            public bool ChargeTempOk;
            public bool ChargeTest;
            public ushort ChargeCapacity;
            public bool TempAlarm;
            public bool DeepDischarge;
            public bool FullCharge;
            public bool FullChargeStatus;
            public bool BatteryCharge;
            public ushort DesignCycleCount;
            public bool LowVoltageDisable;
            public string AdaptiveBatteryExtender;
            public string Manufacturer;
            public string SerialNumber;
            public string CTLabel;
            public ushort RemainingCapacity;
            public uint TestResult;

            public uint BatteryIndividualLogicStateResult;
            public uint BatteryIndividualChargeStateResult;

            public BAT_CHARGE_TEST_HELP_MESSAGE BattMsgToDisplay;
        };

        private enum BAT_CHARGE_TEST_HELP_MESSAGE
        {
            BAT_CHARGE_TEST_HELP_MSG_AC_POWER_ON = 0x00,
            BAT_CHARGE_TEST_HELP_MSG_DEEP_DISHARGE,
            BAT_CHARGE_TEST_HELP_MSG_CHARGE_TEMP,
            BAT_CHARGE_TEST_HELP_MSG_FULL_CHARGE_STATUS,
            BAT_CHARGE_TEST_HELP_MSG_CLOSE_FULL_CHARGE,
            BAT_CHARGE_TEST_HELP_MSG_ADAPTER_OK,
            BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE,
            BAT_CHARGE_TEST_HELP_MSG_BATTERY_CHARGE,
            BAT_CHARGE_TEST_HELP_MSG_UNKNOWN
        };

        public struct BatteryInfo
        {
            public UInt16 CellVoltage1;
            public UInt16 CellVoltage2;
            public UInt16 CellVoltage3;
            public UInt16 CellVoltage4;
            public UInt16 Current;
            public UInt16 CycleCount;
            public UInt16 DesignCapacity;
            public UInt16 DesignVoltage;
            public UInt16 FullChargeCapacity;
            public UInt16 MaxError;
            public UInt16 StatusWord;
            public UInt16 Temperature;
            public UInt16 Voltage;
        };

        /// <summary>
        /// Used by various battery test functions to control target battery
        /// </summary>
        private XmlDocument[] TestBatteryXmlData = new XmlDocument[3];

        bool ChargeTest_Init = true;
        // Forced Discharge/Normal Timing Control
        uint ChargeTest_CycleCount = 1;
        uint ChargeTest_ChargeTimeout = 300;
        uint ChargeTest_UpperChargeLevel = 100;
        uint ChargeTest_LowerChargeLevel = 5;
        uint ChargeTest_UpperParkValue = 60;
        uint ChargeTest_LowerParkValue = 40;
        uint ChargeTest_FullChargeReset = 93;
        uint ChargeTest_LogFrequency = 60;
        uint ChargeTest_FailFullChargeCapacity = 1;
        uint ChargeTest_FailCycleCount = 1000; // High Failure for cycle count
        uint ChargeTest_LogInstance = 1; // Starting interval - keep 1, continuious record for all read data
        uint CalibrationTest_FullChargeValue = 100;
        uint CalibrationTest_LowerChargeLevel = 5;
        uint CalibrationTest_ChargeTimeout = 180; // 3 hours

        uint LastPercentComplete = 255;
        private enum HP_SMBIOS_FAMILY
        {
            HP_FAMILY_UNKNOWN = 0,
            HP_FAMILY_BUSINESS_NB,
            HP_FAMILY_CONSUMER_NB,
            HP_FAMILY_BUSINESS_PC,
            HP_FAMILY_CONSUMER_PC,
            HP_FAMILY_WORKSTATION,
            HP_FAMILY_RPOS,
            HP_FAMILY_MOBILITY,
            HP_FAMILY_PROLIANT,
            HP_FAMILY_THINCLIENT,
            HP_FAMILY_TABLET,
            HP_FAMILY_SYNERGY,
            HP_FAMILY_MOBILE_THINCLIENT,
            HP_FAMILY_MAX
        }
        private enum PACK_SUPPLIER
        {
            PACK_SUPPLIER_SIMPLO = 1,
            PACK_SUPPLIER_DYNAPACK,
            PACK_SUPPLIER_STL,
            PACK_SUPPLIER_LGC,
            PACK_SUPPLIER_SAMSUNG,
            PACK_SUPPLIER_CELXPERT = 7,
            PACK_SUPPLIER_PANASONIC_SANYO,
            PACK_SUPPLIER_SONY,
            PACK_SUPPLIER_COSMX,
            PACK_SUPPLIER_ATL,
            PACK_SUPPLIER_SUNWODA,
            PACK_SUPPLIER_MAX
        };
        private string DefaultXMLPath = @"C:\ProgramData\MellaDor\HP Support Framework\Resources\Temp\";
        private enum BAT_HEALTH_MAN_OPTIONS
        {
            BAT_MAX_DUR,
            BAT_HP_MAN,
            BAT_MAX_HEALTH,
            BAT_UNKNOWN
        }

        /// <summary>
        /// Main program execution  
        /// </summary>
        /// <param name="args">No arguments required for basic operation</param>
        /// <returns></returns>
        static int Main(string[] args)
        {
            bool ACPowerDetected;
            bool SmartAdapterDetected;
            uint AdapterStatus = 99;
            ushort BatteryCount;


            XmlDocument[] BatteryXmlData = new XmlDocument[3];
            BatteryData[] BatteryStatus = new BatteryData[3];
            BatteryInfo[] BatteryInformation = new BatteryInfo[3];
            bool[] BatteryLowTemp = new bool[3];
            object XMLData;
            uint ChargeControlValue;
            uint ReturnValue;

            //global mutex
            string mutexId = "4e3053df-427c-47a4-b315-a3cd92d7faf7";
            string mutexName = string.Format("Global\\{{{0}}}", mutexId);
            System.Threading.Mutex singleMutex = null;

            bool mutexCreatedSuccessfully = false;
            MutexAccessRule allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(allowEveryoneRule);
            // A Global\ name makes the mutex visible across all sessions, so a copy started in
            // another logon session also sees it. The access rule grants Everyone full control so
            // a process running under a different account can open and wait on the same mutex
            // instead of failing to create it.
            using (singleMutex = new System.Threading.Mutex(false, mutexName, out mutexCreatedSuccessfully, mutexSecurity))
            {
                bool mutexAcquired = false;
                try
                {
                    #region check parallel process
                    try
                    {
                        // Waits at most one second for the mutex. If another copy holds it, this
                        // copy exits with code 2 without running any test.
                        mutexAcquired = singleMutex.WaitOne(1000, false);
                        if (!mutexAcquired)
                        {
                            Console.WriteLine("Battery test is already running. Exiting");
                            return 2;
                        }
                    }
                    catch (System.Threading.AbandonedMutexException)
                    {
                        // An abandoned mutex means the previous owner ended without releasing it;
                        // the wait still grants ownership, so it is treated as acquired and must
                        // be released in the finally block.
                        mutexAcquired = true;
                    }
                    #endregion

                    // create BatteryTest instance
                    Program BT = new Program();
                    // Ctrl+C and session end both run BatteryTestCleanup, so a test interrupted
                    // midway still gets its cleanup step before the process goes away.
                    Console.CancelKeyPress += new ConsoleCancelEventHandler(
                    delegate(object c, ConsoleCancelEventArgs s)
                    {
                        BT.BatteryTestCleanup();
                    });
                    Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(
                    delegate(object c, Microsoft.Win32.SessionEndingEventArgs s)
                    {
                        BT.BatteryTestCleanup();
                    });
                    // Verify DLL support
                    if (BT.ValidateSupportDlls() == false)
                    {
                        BT.HandleTestError("One or more support DLL is not signed.", BatteryTestErrorCodes.ERROR_DLL_SIGNING);
                        return 1;
                    }
                    // Parse and verify optional command line settings
                    // By default , we are not dumping XML data
                    BT.ParseCommandLineOptions(args);

                    string path = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    // On a 64-bit OS the x86 Program Files folder is built from the system drive
                    // root, so the interop DLL is looked up there rather than in the folder
                    // reported for the current process.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        path = Path.GetPathRoot(Environment.SystemDirectory) + @"Program Files (x86)";
                    }
                    // The HP folder is checked first; the second folder is only used when the
                    // first has no DLL. With neither present the program exits with code 3 before
                    // any battery access.
                    if (System.IO.File.Exists(path + "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                    {
                        BT.DebugPrint("CASL Found in HP Folder");
                        BT.WriteDebugLogs("CASL Found in HP Folder");
                        path = path + "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                    }
                    else if (System.IO.File.Exists(path + "\\MellaDor\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                    {
                        BT.DebugPrint("CASL Found in MellaDor Folder");
                        BT.WriteDebugLogs("CASL Found in MellaDor Folder");
                        path = path + "\\MellaDor\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                    }
                    else
                    {
                        BT.DebugPrint("CASL not Found!");
                        BT.WriteDebugLogs("CASL not Found!");
                        return 3;

                    }
                    // The interop assembly is loaded by path at run time and its Get, Set and
                    // Execute methods are kept for later calls, so every battery query below
                    // depends on this step having succeeded.
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(path);
                    Type caslCommandClass = assembly.GetType("hputilsLib.CaslCommandClass", false);
                    BT.CASL_ClassObject = Activator.CreateInstance(caslCommandClass);
                    BT.CASL_Get = caslCommandClass.GetMethod("Get");
                    BT.CASL_Set = caslCommandClass.GetMethod("Set");
                    BT.CASL_Execute = caslCommandClass.GetMethod("Execute");

                    BT.GetCASLVersionInfo();

                    // This detection runs before the XML dump and fills HPBatteryCounterfeit,
                    // which the dump reads for the HPBatteryType and NonHP values, so it must stay
                    // ahead of that block.
                    if (BT.NonHPBatteryDetection(BT))
                    {
                        BT.WriteDebugLogs("Battery0: BATDET: Non-HP");
                        BT.WriteDebugLogs("ShowForBattery[0]: STR_COUNTERFEIT_BATTERY_WARNING1");
                        BT.WriteDebugLogs("ShowForBattery[0]: STR_COUNTERFEIT_BATTERY_WARNING2");
                        BT.DebugPrint("Non-HP battery detected. This might pose health and safety risks.");
                        BT.WriteDebugLogs("Non-HP battery detected. This might pose health and safety risks.");
                        BT.DebugPrint("HP recommends using HP batteries only. Using a non-compatible or non-HP battery might pose health and safety risks. The installed battery does not appear to be an HP battery and fast charging might not be available.");
                        BT.WriteDebugLogs("HP recommends using HP batteries only. Using a non-compatible or non-HP battery might pose health and safety risks. The installed battery does not appear to be an HP battery and fast charging might not be available.");
                    }

                    SystemInfo sysInfoForBattRecall = new SystemInfo();
                    Detect_EMUBatteryRecallv2.EBR2_DET det = new Detect_EMUBatteryRecallv2.EBR2_DET();
                    // Recall detection fills sysInfoForBattRecall, which supplies the Recalled
                    // value for batteries 0 and 1 in the dump and is passed to the state test.
                    det.runDetection(ref sysInfoForBattRecall);


                    // XML dump mode returns 0 after writing the files and never runs the adapter,
                    // state, charge or calibration tests.
                    if (BT.DumpXML)
                    {
                        // Determine supported battery count
                        BT.SystemBatterySupport = BT.GetSupportedBatteryCount();
                        // Check if battery found
                        BatteryStatus[0].Present = false;
                        BatteryStatus[1].Present = false;
                        BatteryStatus[2].Present = false;

                        BatteryStatus[0].TestResult = 0xFF;
                        BatteryStatus[1].TestResult = 0xFF;
                        BatteryStatus[2].TestResult = 0xFF;

                        // Only indexes below SystemBatterySupport are queried; with three-element
                        // arrays the loop assumes that count is at most 3.
                        for (byte i = 0; i < BT.SystemBatterySupport; i++)
                        {
                            // Get System Information
                            ReturnValue = BT.GetBatteryInfo(i, out XMLData);
                            // 0 Returned for successful call
                            if (ReturnValue == 0)
                            {
                                // load standard data from BIOS information query
                                BatteryXmlData[i] = new XmlDocument();
                                // The query result is cast to string; XMLData is only used when
                                // the call returned 0.
                                BatteryXmlData[i].LoadXml((string)XMLData);
                                //New tag at child index 0 and 0
                                XmlNode dataNode = BatteryXmlData[i].DocumentElement.FirstChild.FirstChild;
                                // Every added element goes under this first grandchild of the
                                // document element, so the extra values sit beside the firmware
                                // data there.
                                XmlElement batteryTypeElement = BatteryXmlData[i].CreateElement("HPBatteryType", "schemas-hp-com.casl");

                                if (BT.HPBatteryCounterfeit[i])
                                {
                                    batteryTypeElement.InnerText = "1";
                                }
                                else
                                {
                                    batteryTypeElement.InnerText = "0";
                                }
                                dataNode.AppendChild(batteryTypeElement);

                                XmlElement node;
                                // Each row is element name and value. A value stays "NA" when its
                                // query gives no recognised answer, so the XML always holds all
                                // six elements.
                                string[,] data = {
                                        { "BHM", "NA" },
                                        { "BCF", "NA" },
                                        { "ABO", "NA" },
                                        { "ABOS", "NA" },
                                        { "NonHP", "NA" },
                                        { "Recalled", "NA" }
                                };

                                int IsABOEnabled = -1;
                                int IsABOActivated = -1;

                                // batteryCareOption is only written into the XML when
                                // GetBatteryCareFunction returns true; otherwise BCF stays "NA".
                                int batteryCareOption = 0;
                                BAT_HEALTH_MAN_OPTIONS mode = BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN;

                                BT.GetBatteryHealthManager(ref mode);

                                if (mode == BAT_HEALTH_MAN_OPTIONS.BAT_MAX_DUR)
                                {
                                    data[0, 1] = "0";
                                }
                                else if
                                (mode == BAT_HEALTH_MAN_OPTIONS.BAT_HP_MAN)
                                {
                                    data[0, 1] = "1";
                                }
                                else if
                                (mode == BAT_HEALTH_MAN_OPTIONS.BAT_MAX_HEALTH)
                                {
                                    data[0, 1] = "2";
                                }


                                if (BT.GetBatteryCareFunction(ref batteryCareOption))
                                {
                                    data[1, 1] = batteryCareOption.ToString();
                                }


                                BT.GetAdaptiveBatteryExtender(ref IsABOEnabled);

                                if (IsABOEnabled == 1)
                                {
                                    data[2, 1] = "Enabled";
                                }
                                else if (IsABOEnabled == 0)
                                {
                                    data[2, 1] = "Disabled";
                                }


                                BT.GetAdaptiveBatteryExtenderStatus(ref IsABOActivated);

                                if (IsABOActivated == 1)
                                {
                                    data[3, 1] = "Activated";
                                }
                                else if (IsABOActivated == 0)
                                {
                                    data[3, 1] = "Not Activated";
                                }

                                if (BT.HPBatteryCounterfeit[i])
                                {
                                    data[4, 1] = "1";
                                }
                                else
                                {
                                    data[4, 1] = "0";
                                }

                                // Recall state is only known for the primary and secondary
                                // battery; battery 2 always keeps Recalled as "NA".
                                if (i == 0)
                                {
                                    data[5, 1] = ((int)sysInfoForBattRecall.PrimaryBattery.RecallState).ToString();
                                }

                                if (i == 1)
                                {
                                    data[5, 1] = ((int)sysInfoForBattRecall.SecondaryBattery.RecallState).ToString();
                                }

                                for (int j = 0; j < data.GetLength(0); j++)
                                {
                                    node = BatteryXmlData[i].CreateElement(data[j, 0], "schemas-hp-com.casl");
                                    node.InnerText = data[j, 1];
                                    dataNode.AppendChild(node);
                                }

                                // Dump Raw BIOS Information
                                BT.DebugPrint("Raw dump of XML Data for Battery " + i);
                                // Dump Raw BIOS Information
                                BT.WriteDebugLogs("Raw dump of XML Data for Battery " + i);

                                BT.DebugPrint(BatteryXmlData[i].InnerXml);
                                // Dump Raw BIOS Information
                                BT.WriteDebugLogs(BatteryXmlData[i].InnerXml);

                                try
                                {
                                    // A path ending in ".xml" is used as the file name itself, so
                                    // with more than one battery each later battery overwrites the
                                    // earlier file. Any other non-empty value is treated as a
                                    // folder and gets one file per battery, for example
                                    // RawDumpForBattery1.xml.
                                    if (BT.XMLDirectory != null)
                                    {
                                        if (BT.XMLDirectory.Length != 0)
                                        {
                                            if (BT.XMLDirectory.ToLower().EndsWith(".xml"))
                                            {
                                                BatteryXmlData[i].Save(BT.XMLDirectory);
                                            }
                                            else
                                            {
                                                Directory.CreateDirectory(BT.XMLDirectory);
                                                // check the last character. append "/" if not present
                                                if (!BT.XMLDirectory.Substring(BT.XMLDirectory.Length - 1, 1).Equals("/") && !BT.XMLDirectory.Substring(BT.XMLDirectory.Length - 1, 1).Equals("\\"))
                                                {
                                                    // The separator is added to the stored XMLDirectory,
                                                    // so later batteries in this loop see it already
                                                    // ending in "/" and do not add another.
                                                    BT.XMLDirectory = BT.XMLDirectory + "/";
                                                }
                                                BatteryXmlData[i].Save(BT.XMLDirectory + "RawDumpForBattery" + i + ".xml");
                                            }
                                        }
                                        else
                                        {
                                            // A null or empty directory both fall back to
                                            // DefaultXMLPath, which already ends with a backslash.
                                            Directory.CreateDirectory(BT.DefaultXMLPath);
                                            BatteryXmlData[i].Save(BT.DefaultXMLPath + "RawDumpForBattery" + i + ".xml");
                                        }
                                    }
                                    else
                                    {
                                        Directory.CreateDirectory(BT.DefaultXMLPath);
                                        BatteryXmlData[i].Save(BT.DefaultXMLPath + "RawDumpForBattery" + i + ".xml");
                                    }

                                }
                                catch (Exception fileWriteEx)
                                {
                                    Console.WriteLine(fileWriteEx.Message);
                                }
                            }
                            else
                            {
                                BT.DebugPrint("Failed to get Raw Data for Battery " + i);
                                // Dump Raw BIOS Information
                                BT.WriteDebugLogs("Failed to get Raw Data for Battery " + i);
                            }
                        }
                        return 0;
                    }



                    // Just basic reading of AC power state, no need for additional error handling
                    if (BT.ACAdapterTest || BT.PowerSourceTest)
                    {
                        BT.DebugPrint("Running ACAdapterTest...");
                        BT.WriteDebugLogs("Running ACAdapterTest...");
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("AC Adapter Test Started");
                        bool ACTest = BT.AC_AdapterTest();
                        BT.DebugPrint("AC Adapter Test Complete");
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("AC Adapter Test Complete");
                        if (ACTest == false)
                        {
                            return 0;
                        }
                        if (BT.PowerSourceTest == false)
                        {
                            return 0;
                        }
                    }

                    ACPowerDetected = BT.GetACPowerStatus();
                    BT.DebugPrint("AC Power            : " + ACPowerDetected);
                    // Dump Battery Test Progress to log file
                    BT.WriteDebugLogs("AC Power            : " + ACPowerDetected);
                    // Check Smart Adapter Support

                    SmartAdapterDetected = BT.GetSmartAdapterStatus(ref AdapterStatus);

                    // Determine supported battery count
                    BT.SystemBatterySupport = BT.GetSupportedBatteryCount();
                    BT.DebugPrint("Batteries Supported : " + BT.SystemBatterySupport);
                    // Dump Battery Test Progress to log file
                    BT.WriteDebugLogs("Batteries Supported : " + BT.SystemBatterySupport);

                    // Every slot starts absent with TestResult 0xFF, so a slot beyond
                    // SystemBatterySupport, or one whose data could not be read, is never counted
                    // as present.
                    BatteryCount = 0;
                    BatteryStatus[0].Present = false;
                    BatteryStatus[1].Present = false;
                    BatteryStatus[2].Present = false;
                    BatteryStatus[0].TestResult = 0xFF;
                    BatteryStatus[1].TestResult = 0xFF;
                    BatteryStatus[2].TestResult = 0xFF;

                    BatteryStatus[0].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_UNKNOWN;
                    BatteryStatus[1].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_UNKNOWN;
                    BatteryStatus[2].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_UNKNOWN;

                    // Read in batteriy status
                    for (byte i = 0; i < BT.SystemBatterySupport; i++)
                    {
                        // Get System Information
                        ReturnValue = BT.GetBatteryInfo(i, out XMLData);
                        // 0 Returned for successful call
                        if (ReturnValue == 0)
                        {
                            // load standard data from BIOS information query
                            BatteryXmlData[i] = new XmlDocument();
                            BatteryXmlData[i].LoadXml((string)XMLData);
                            // Dump Raw BIOS Information
                            BT.DebugPrint("Raw dump of XML Data for Battery " + i);
                            // Dump Raw BIOS Information
                            BT.DebugPrint(BatteryXmlData[i].InnerXml);
                            // Reset Line Formatting
                            BT.DebugPrint("...");
                            // Dump Raw BIOS Information to log file
                            BT.WriteDebugLogs("Raw dump of XML Data for Battery " + i);
                            // Dump Raw BIOS Information to log file
                            BT.WriteDebugLogs(BatteryXmlData[i].InnerXml);
                            // Reset Line Formatting to log file
                            BT.WriteDebugLogs("...");
                        }
                        // Non-0 value returned
                        else
                        {
                            // A failed query stores its own return code as the result and leaves
                            // BatteryXmlData for that slot empty.
                            BatteryStatus[i].TestResult = ReturnValue;
                        }
                    }


                    // Get battery information and validate data
                    for (byte i = 0; i < BT.SystemBatterySupport; i++)
                    {
                        // Parse battery values
                        BT.ParseBatteryData(i, BatteryXmlData, BatteryStatus, BatteryInformation);
                        // A battery that is not present skips validation, so it stays absent and is
                        // not counted.
                        if (BatteryStatus[i].TestResult != (uint)ErrorCode.ErrorBatteryNotPresent)
                        {
                            // Verify battery design voltage is within a supported range
                            if (((BatteryInformation[i].DesignVoltage >= 12000) &&
                                (BatteryInformation[i].DesignVoltage <= 17840)) ||
                                ((BatteryInformation[i].DesignVoltage >= 10680) &&
                                (BatteryInformation[i].DesignVoltage <= 11640)) ||
                                ((BatteryInformation[i].DesignVoltage >= 7120) &&
                                (BatteryInformation[i].DesignVoltage <= 7720)) ||
                                ((BatteryInformation[i].DesignVoltage >= 3560) &&
                                (BatteryInformation[i].DesignVoltage <= 3850)))
                            {
                                // Verify Design Capacity is not 0 - Bad battery detected on some if battery is not seated, but says present
                                // Check if battery temperature is too high
                                if (BatteryInformation[i].DesignCapacity == 0)
                                {
                                    BatteryStatus[i].TestResult = 144;
                                }
                                else if (BatteryInformation[i].Temperature > 200)
                                {
                                    BatteryStatus[i].TestResult = 144;
                                }
                                else
                                {
                                    // Battery Status Valid - mark as present
                                    BatteryStatus[i].Present = true;
                                    // Mark battery found
                                    BatteryCount++;
                                }
                            }
                            else
                            {
                                BatteryStatus[i].TestResult = 144;
                            }
                        }
                    }

                    BT.DebugPrint("Batteries Present   : " + BatteryCount);
                    // Dump Battery Test Progress to log file
                    BT.WriteDebugLogs("Batteries Present   : " + BatteryCount);

                    // No Battery Detected, Exit Program
                    if (BatteryCount < 1)
                    {
                        BT.DebugPrint("No Battery Found. Exit.");
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("No Battery Found. Exit.");
                        BT.DebugPrint("Battery Test Complete");
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("Battery Test Complete");
                        return 0;
                    }
                    // Default Value - in case of AC power not being detected
                    BT.ChargeControlSupported = ChargeControlSupport.NotSupported;

                    // Check if Charge control is supported
                    if (ACPowerDetected == true)
                    {
                        BT.ChargeControlSupported = BT.GetChargeControlStatus(out ChargeControlValue);
                    }
                    BT.DebugPrint("Charge Control      : " + BT.ChargeControlSupported);
                    // Dump Battery Test Progress to log file
                    BT.WriteDebugLogs("Charge Control      : " + BT.ChargeControlSupported);

                    // The calibration test ends the program with 0 after it runs, so state and
                    // charge tests are never run in the same call.
                    if (BT.CalibrationTest == true)
                    {
                        BT.DebugPrint("Running Battery Calibration Test...");
                        BT.WriteDebugLogs("Running Battery Calibration Test...");
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("Battery Calibration Test Started");
                        BT.BatteryCalibrationTest(BT.User_Select_BatteryIndex, ACPowerDetected, BatteryXmlData, BatteryStatus, BatteryInformation);
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("Battery Calibration Test Finished");
                        return 0;
                    }
                    if ((BT.StateTest == true) || (BT.PowerSourceTest == true))
                    {
                        BT.DebugPrint("Running StateTest...");
                        BT.WriteDebugLogs("Running StateTest...");
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("Battery State Test Started");
                        // Test battery state
                        bool StateTest = BT.BatteryStateTest(BatteryCount, BatteryXmlData, BatteryStatus, BatteryInformation, ACPowerDetected, SmartAdapterDetected, BatteryLowTemp, BT.HPBatteryCounterfeit, sysInfoForBattRecall);
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("Battery State Test Finished");
                        // Exit if passed and power source test is disabled
                        if ((StateTest == true) && (BT.PowerSourceTest == false))
                        {
                            // Information for debug output
                            BT.DebugPrint("Battery Test Complete");
                            // Dump Battery Test Progress to log file
                            BT.WriteDebugLogs("Battery Test Complete");
                            return 0;
                        }
                    }
                    if ((BT.ChargeTest == true) || (BT.PowerSourceTest == true))
                    {
                        BT.DebugPrint("Running ChargeTest...");
                        BT.WriteDebugLogs("Running ChargeTest...");
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("Battery Charge Test Started");
                        BT.BatteryChargeTest(BT.User_Select_BatteryIndex, ACPowerDetected, BatteryCount, BatteryXmlData, BatteryStatus, BatteryInformation);
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("Battery Charge Test Finished");
                        // Information for debug output
                        BT.DebugPrint("Battery Test Complete");
                        // Dump Battery Test Progress to log file
                        BT.WriteDebugLogs("Battery Test Complete");
                    }

                }
                finally
                {
                    // ReleaseMutex throws if called by a thread that does not own the mutex, so it
                    // is only called when the wait succeeded or the mutex was abandoned.
                    if (mutexAcquired)
                    {
                        singleMutex.ReleaseMutex();
                    }
                }
            }
            // Reached after the charge test or when no test flag matched; this path always returns
            // 0.
            return 0;

        }

    }
}
