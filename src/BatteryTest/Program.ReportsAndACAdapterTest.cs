/*
 * Writes the battery test's XML reports, keeps test state in the current user's registry, tracks
 * charge-test progress, reacts to a control file, and runs the interactive AC adapter check.
 * GenerateXmlLogFile turns the per-battery arrays it is given into one result element per slot.
 * GenerateBatteryChargeLog appends one Log record per call to a fixed file and advances a shared
 * instance counter. CalculatePercentageCount feeds UpdatePercentageComplete, which prints a
 * percentage only when it changes. VisionControlFileCheck can save state through WriteRegistryKey
 * and end the process, and AC_AdapterTest waits for AC power through ACAdapterIdle before it
 * grades the smart adapter status.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;
using IXVEVO.BRCU;
using static BatteryTest.Program;

namespace BatteryTest
{
    internal partial class Program
    {
        /// <summary>
        /// Emits one element of the form &lt;Element
        /// AttributeName="AttributeValue"&gt;Data&lt;/Element&gt;. For example, ("r", "i", "1",
        /// "x") gives &lt;r i="1"&gt;x&lt;/r&gt;. The XmlWriter escapes Data, so text with markup
        /// characters is stored as text.
        /// </summary>
        private void WriteElementWithAttribute(XmlWriter textWriter, string Element, string AttributeName, string AttributeValue, string Data)
        {
            textWriter.WriteStartElement(Element);
            textWriter.WriteAttributeString(AttributeName, AttributeValue);
            textWriter.WriteString(Data);
            textWriter.WriteEndElement();
        }

        /// <summary>
        /// Builds the full battery report in one pass. It resolves the output path from
        /// BatteryXMLDirectory, then writes a BatteryTest root holding one result element per
        /// battery slot. Each element has fixed "r" rows and, for a present battery, "p" and "v"
        /// rows. Every error is caught and only printed, so a failed write leaves no report and the
        /// caller gets no signal.
        /// </summary>
        private void GenerateXmlLogFile(ushort BatteryCount, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, DateTime TestStartTime, DateTime TestCompleted, bool ACPowerOn, bool ACadapterOK, bool[] BatteryLowTemp, bool[] HPBatteryCounterfeit, BAT_HEALTH_MAN_OPTIONS BatteryHealthManager, int BatteryCare, IXVEVO.BRCU.SystemInfo sysInfoForBattRecall)
        {
            // The numeric value of the health manager option is taken up front so the "v" index 24
            // row can print it as a number.
            int BatteryHealthManagerValue = (int)BatteryHealthManager;
            byte i;
            string xmlDirectory;
            string SysID;
            bool isFileName = false;
            SysID = GetSystemID();

            try
            {
                // The output path is chosen in one of three ways. A null or empty setting falls
                // back to the common application data folder. A value ending in ".xml" is used as
                // the file path. Any other value is treated as a folder, and Battery.xml is
                // written inside it.
                if (BatteryXMLDirectory != null)
                {
                    if (BatteryXMLDirectory.Length > 0)
                    {
                        // The check lowers the case first, so "Report.XML" also counts as a file
                        // name and gets no Battery.xml appended.
                        if (BatteryXMLDirectory.ToLower().EndsWith(".xml"))
                        {
                            isFileName = true;
                            xmlDirectory = BatteryXMLDirectory;
                        }
                        else
                        {
                            // The folder is created before it is used. CreateDirectory does
                            // nothing if the folder already exists.
                            Directory.CreateDirectory(BatteryXMLDirectory);

                            // A separator is added only when the path ends in neither '/' nor '\'.
                            // The field itself is changed, so later calls see the separator
                            // already in place and do not add another.
                            if ((!(BatteryXMLDirectory.Substring(BatteryXMLDirectory.Length - 1, 1).Equals("/"))) && (!(BatteryXMLDirectory.Substring(BatteryXMLDirectory.Length - 1, 1).Equals("\\"))))
                            {
                                BatteryXMLDirectory += "/";
                            }
                            xmlDirectory = BatteryXMLDirectory;
                        }
                    }
                    else
                    {
                        // Same fallback folder as the null case below. An empty string is handled
                        // the same way as no setting.
                        xmlDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\IXVEVO Support Framework\\Resources\\Temp";
                    }
                }
                else
                {
                    xmlDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\IXVEVO Support Framework\\Resources\\Temp";
                }

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                XmlWriter textWriter;
                // A direct file path gets no folder creation, so its parent folder must already
                // exist or Create throws and the catch below logs it.
                if (isFileName)
                {
                    textWriter = XmlWriter.Create(xmlDirectory, settings);
                }
                else
                {
                    Directory.CreateDirectory(xmlDirectory);
                    DebugPrint("Writing Log file: " + xmlDirectory);
                    textWriter = XmlWriter.Create(xmlDirectory + "\\Battery.xml", settings);
                }

                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("BatteryTest");

                // The loop runs over SystemBatterySupport, not BatteryCount. BatteryData,
                // BatteryInfo, BatteryLowTemp and HPBatteryCounterfeit must each have at least
                // SystemBatterySupport entries, or indexing throws.
                for (i = 0; i < SystemBatterySupport; i++)
                {
                    // For a system that isPerseusCPC recognises from its system ID, slots 1 and 2
                    // are skipped, so the report can have gaps in its instance numbers, such as 0
                    // and 3.
                    if (((isPerseusCPC(SysID)) && ((i == 1) || (i == 2))))
                    {
                        continue;
                    }

                    // Each slot gets a result element whose instance attribute is the zero-based
                    // slot number.
                    textWriter.WriteStartElement("result");
                    textWriter.WriteAttributeString("instance", i.ToString());

                    // The "r" rows are written for every slot, present or not. Rows 3 and 4 repeat
                    // the same system-wide counts in each slot.
                    WriteElementWithAttribute(textWriter, "r", "i", "1", TestStartTime.ToString());                                         //Start Time
                    WriteElementWithAttribute(textWriter, "r", "i", "2", "Battery");                                                        //Test Type
                    WriteElementWithAttribute(textWriter, "r", "i", "3", SystemBatterySupport.ToString());                                  //Battery Connect
                    WriteElementWithAttribute(textWriter, "r", "i", "4", BatteryCount.ToString());                                          //Battery Card Supported
                    WriteElementWithAttribute(textWriter, "r", "i", "5", i.ToString());                                                     //Battery Card
                    WriteElementWithAttribute(textWriter, "r", "i", "6", BatteryData[i].TestResult.ToString());                        //Test_Result
                    // Run time is the whole test's duration in seconds, so each slot shows the
                    // same value. For example, a start of 10:00:00 and an end of 10:02:30 give
                    // 150.
                    WriteElementWithAttribute(textWriter, "r", "i", "7", TestCompleted.Subtract(TestStartTime).TotalSeconds.ToString());    //Run Time In Seconds
                    WriteElementWithAttribute(textWriter, "r", "i", "8", BatteryData[i].BatteryIndividualLogicStateResult.ToString()); //Battery Status
                    WriteElementWithAttribute(textWriter, "r", "i", "9", BatteryData[i].BatteryIndividualChargeStateResult.ToString()); //Battery Test Status


                    // Capacity, cell and flag details are written only for a battery that reports
                    // Present. An empty slot keeps just its "r" rows.
                    if (BatteryData[i].Present)
                    {
                        WriteElementWithAttribute(textWriter, "p", "i", "1", BatteryInfo[i].DesignCapacity.ToString());                //Design Capacity
                        WriteElementWithAttribute(textWriter, "p", "i", "2", BatteryInfo[i].FullChargeCapacity.ToString());            //Full Charge Capacity
                        WriteElementWithAttribute(textWriter, "p", "i", "3", BatteryData[i].RemainingCapacity.ToString());             //Current Charge
                        WriteElementWithAttribute(textWriter, "p", "i", "4", BatteryInfo[i].MaxError.ToString());                      //POST Uncertainty
                        WriteElementWithAttribute(textWriter, "p", "i", "5", BatteryInfo[i].CycleCount.ToString());                    //Cycle Count
                        WriteElementWithAttribute(textWriter, "p", "i", "6", BatteryInfo[i].Temperature.ToString());                   //Temperature
                        WriteElementWithAttribute(textWriter, "p", "i", "7", BatteryInfo[i].Voltage.ToString());                       //Voltage
                        WriteElementWithAttribute(textWriter, "p", "i", "8", BatteryInfo[i].Current.ToString());                       //Current
                        WriteElementWithAttribute(textWriter, "p", "i", "9", BatteryInfo[i].DesignVoltage.ToString());                 //Nominal Voltage
                        WriteElementWithAttribute(textWriter, "p", "i", "10", BatteryInfo[i].StatusWord.ToString());                   //Battery State Flags
                        WriteElementWithAttribute(textWriter, "p", "i", "11", BatteryInfo[i].CellVoltage1.ToString());                 //Cell 1 Voltage
                        WriteElementWithAttribute(textWriter, "p", "i", "12", BatteryInfo[i].CellVoltage2.ToString());                 //Cell 2 Voltage
                        WriteElementWithAttribute(textWriter, "p", "i", "13", BatteryInfo[i].CellVoltage3.ToString());                 //Cell 3 Voltage
                        WriteElementWithAttribute(textWriter, "p", "i", "14", BatteryInfo[i].CellVoltage4.ToString());                 //Cell 4 Voltage
                        WriteElementWithAttribute(textWriter, "p", "i", "15", BatteryData[i].SerialNumber);                            //Serial Number
                        WriteElementWithAttribute(textWriter, "p", "i", "16", BatteryData[i].Manufacturer);                            //Manufacturer
                        WriteElementWithAttribute(textWriter, "p", "i", "17", BatteryData[i].CTLabel);                                 //Battery id / CT Label
                        WriteElementWithAttribute(textWriter, "v", "i", "1", i.ToString());                                                 //Battery
                        WriteElementWithAttribute(textWriter, "v", "i", "2", BatteryData[i].WarrantyLength.ToString());                //Warranty Length
                        WriteElementWithAttribute(textWriter, "v", "i", "3", BatteryData[i].CalibrationType.ToString());                //Calibration Type
                        WriteElementWithAttribute(textWriter, "v", "i", "4", SystemBatterySupport.ToString());                              //Battery Connector
                        WriteElementWithAttribute(textWriter, "v", "i", "5", BatteryCount.ToString());                                      //Battery Port Supported
                        WriteElementWithAttribute(textWriter, "v", "i", "6", ChargeControlSupported.ToString());                            //Charge Ctrl Supported
                        WriteElementWithAttribute(textWriter, "v", "i", "7", ACPowerOn.ToString());                                         //AC Power
                        WriteElementWithAttribute(textWriter, "v", "i", "8", BatteryData[i].ChargeTempOk.ToString());                  //Battery Temp On
                        // The "v" index numbers jump from 8 to 10, so no row with index 9 is
                        // written.
                        WriteElementWithAttribute(textWriter, "v", "i", "10", BatteryData[i].ChargeTest.ToString());                   //Battery Charge Test
                        WriteElementWithAttribute(textWriter, "v", "i", "11", BatteryData[i].ChargeCapacity.ToString());               //Battery Charge Level
                        WriteElementWithAttribute(textWriter, "v", "i", "12", BatteryData[i].TempAlarm.ToString());                    //Battery Temp Alarm
                        WriteElementWithAttribute(textWriter, "v", "i", "13", BatteryData[i].DeepDischarge.ToString());                //Battery Deep Discharge
                        WriteElementWithAttribute(textWriter, "v", "i", "14", BatteryData[i].FullCharge.ToString());                   //Battery Full Charge
                        WriteElementWithAttribute(textWriter, "v", "i", "15", BatteryData[i].FullChargeStatus.ToString());             //Battery Charging
                        WriteElementWithAttribute(textWriter, "v", "i", "16", ACadapterOK.ToString());                                      //AC Adapter
                        WriteElementWithAttribute(textWriter, "v", "i", "17", BatteryData[i].BatteryCharge.ToString());                //AC Battery Charge Trigger
                        WriteElementWithAttribute(textWriter, "v", "i", "18", BatteryData[i].DesignCycleCount.ToString());             //Battery Design Cycle Count
                        WriteElementWithAttribute(textWriter, "v", "i", "19", BatteryData[i].LowVoltageDisable.ToString());            //Battery Low Voltage Disable
                        // AdaptiveBatteryExtender is passed as it is, with no ToString, so it is
                        // written directly as the element's text.
                        WriteElementWithAttribute(textWriter, "v", "i", "20", BatteryData[i].AdaptiveBatteryExtender);                 //Battery Adaptive 
                        WriteElementWithAttribute(textWriter, "v", "i", "21", BatteryLowTemp[i].ToString());                           //Battery Low Temp
                        // The counterfeit flag is written as "1" or "0". The other bool rows use
                        // ToString and so read "True" or "False".
                        WriteElementWithAttribute(textWriter, "v", "i", "22", (true == HPBatteryCounterfeit[i] ? "1" : "0"));          //Battery Counterfeit
                        // Recall state comes from the primary battery for slot 0 and from the
                        // secondary battery for slot 1. Any higher slot is written as "0". The
                        // enum is cast to int so the number is written, not its name.
                        if (i == 0)
                        {
                            WriteElementWithAttribute(textWriter, "v", "i", "23", (((int)sysInfoForBattRecall.PrimaryBattery.RecallState).ToString()));                      //Battery Recall State Primary
                        }
                        else if (i == 1)
                        {
                            WriteElementWithAttribute(textWriter, "v", "i", "23", (((int)sysInfoForBattRecall.SecondaryBattery.RecallState).ToString()));                      //Battery Recall State Second
                        }
                        else
                        {
                            WriteElementWithAttribute(textWriter, "v", "i", "23", "0");                      //Battery Recall State
                        }
                        // BAT_UNKNOWN is written as "Not Supported". Any other option is written
                        // as its integer value.
                        WriteElementWithAttribute(textWriter, "v", "i", "24", BatteryHealthManager == BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN ? "Not Supported" : BatteryHealthManagerValue.ToString());   //Battery Health Manager State
                        // A BatteryCare value of -1 means the feature is absent and is written as
                        // "Not Supported". Any other value is written as its number.
                        WriteElementWithAttribute(textWriter, "v", "i", "25", BatteryCare == -1? "Not Supported" : BatteryCare.ToString());    //Battery Care State
                    }
                    textWriter.WriteEndElement();
                }
                // These close the BatteryTest root and the document. Close then flushes everything
                // to disk, so until this point the file may be incomplete.
                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
                textWriter.Close();
            }
            catch (Exception e)
            {
                // Only the message is printed, so the exception type and stack trace are lost.
                DebugPrint("Writing XML Log threw an Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Reads one value from a subkey of HKEY_CURRENT_USER\Software under the vendor key.
        /// KeyValue is null when the subkey is missing. GetValue also gives null when the subkey
        /// exists but has no value by that name, so callers must check for null in both cases.
        /// </summary>
        private void ReadRegistryKey(string szKeyPath, string szKey, out object KeyValue)
        {
            RegistryKey regVisionKey;

            regVisionKey = Registry.CurrentUser.OpenSubKey("Software\\MellaDor\\" + szKeyPath);

            if (regVisionKey == null)
            {
                KeyValue = null;
                return;
            }
            // The key is closed only on this path. The early return above has nothing open to
            // close.
            KeyValue = regVisionKey.GetValue(szKey);
            regVisionKey.Close();
            return;
        }

        /// <summary>
        /// Stores a value under the same vendor path that ReadRegistryKey reads. CreateSubKey opens
        /// the key if it exists or creates it if not, so the first write of a new path also
        /// succeeds. It returns false only when no key handle is returned.
        /// </summary>
        private bool WriteRegistryKey(string szKeyPath, string szKey, object KeyValue)
        {
            RegistryKey regVisionKey;

            // Open create registry key for write.  
            regVisionKey = Registry.CurrentUser.CreateSubKey("Software\\MellaDor\\" + szKeyPath);

            if (regVisionKey == null)
                return false;

            // Write new value.
            regVisionKey.SetValue(szKey, KeyValue);
            // The key is closed right after the one write. Each call opens and closes its own
            // handle.
            regVisionKey.Close();
            return true;
        }

        /// <summary>
        /// Appends a snapshot of one battery to a fixed log file on each call. The snapshot holds
        /// the charge-test state, the charge level, and capacity, voltage and identity fields.
        /// ChargeIndex selects the entry in both arrays, so it must be within range of both.
        /// </summary>
        private void GenerateBatteryChargeLog(byte ChargeIndex, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, ChargeTestStates CurrentState, uint CurrentChargeLevel)
        {
            string LogFile;

            // The path is fixed at the root of drive C: and does not follow BatteryXMLDirectory.
            LogFile = "C:\\BatteryCharge.log";

            try
            {
                // Append mode keeps earlier records. FileShare.Read lets another process read the
                // log while it is open for writing.
                using (FileStream stream = File.Open(LogFile,
                FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // No XML declaration or root element is written. The file grows as a run of
                    // sibling Log elements, one per call, and is not a single XML document.
                    XmlTextWriter textWriter = new XmlTextWriter(stream, System.Text.Encoding.ASCII);
                    textWriter.Formatting = Formatting.Indented;

                    textWriter.WriteStartElement("Log");
                    // The instance attribute numbers records in the order they are written, using
                    // the shared counter advanced below.
                    textWriter.WriteAttributeString("instance", ChargeTest_LogInstance.ToString());

                    textWriter.WriteElementString("Time", DateTime.Now.ToString());
                    textWriter.WriteElementString("TestState", CurrentState.ToString());
                    textWriter.WriteElementString("ChargeIndex", ChargeIndex.ToString());
                    textWriter.WriteElementString("ChargeLevel", CurrentChargeLevel.ToString());

                    textWriter.WriteElementString("DesignCapacity", BatteryInfo[ChargeIndex].DesignCapacity.ToString());
                    textWriter.WriteElementString("FullChargeCapacity", BatteryInfo[ChargeIndex].FullChargeCapacity.ToString());
                    textWriter.WriteElementString("RemainingCapacity", BatteryData[ChargeIndex].RemainingCapacity.ToString());
                    textWriter.WriteElementString("MaxError", BatteryInfo[ChargeIndex].MaxError.ToString());
                    textWriter.WriteElementString("CycleCount", BatteryInfo[ChargeIndex].CycleCount.ToString());
                    textWriter.WriteElementString("Temperature", BatteryInfo[ChargeIndex].Temperature.ToString());
                    textWriter.WriteElementString("Voltage", BatteryInfo[ChargeIndex].Voltage.ToString());
                    textWriter.WriteElementString("Current", BatteryInfo[ChargeIndex].Current.ToString());
                    textWriter.WriteElementString("DesignVoltage", BatteryInfo[ChargeIndex].DesignVoltage.ToString());
                    textWriter.WriteElementString("CellVoltage1", BatteryInfo[ChargeIndex].CellVoltage1.ToString());
                    textWriter.WriteElementString("CellVoltage2", BatteryInfo[ChargeIndex].CellVoltage2.ToString());
                    textWriter.WriteElementString("CellVoltage3", BatteryInfo[ChargeIndex].CellVoltage3.ToString());
                    textWriter.WriteElementString("CellVoltage4", BatteryInfo[ChargeIndex].CellVoltage4.ToString());
                    textWriter.WriteElementString("SerialNumber", BatteryData[ChargeIndex].SerialNumber.ToString());
                    textWriter.WriteElementString("Manufacturer", BatteryData[ChargeIndex].Manufacturer.ToString());
                    textWriter.WriteElementString("CTLabel", BatteryData[ChargeIndex].CTLabel.ToString());

                    textWriter.WriteEndElement();
                    textWriter.Close();

                    // The counter grows only after a record is fully written. If a write throws,
                    // the next record reuses the same number.
                    ChargeTest_LogInstance++;
                }
            }
            catch (Exception e)
            {
                DebugPrint("Writing XML Log threw an Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Returns how many charge-level units of work remain for the current state, summed as
        /// distances between the configured levels. UpdatePercentageComplete compares this with
        /// ChargeTest_PercentTotal. All the arithmetic is unsigned. Any state not listed in the
        /// switch gives 0.
        /// </summary>
        private uint CalculatePercentageCount(ChargeTestStates CurrentState, uint CurrentChargeLevel, uint CyclesRemaining)
        {
            uint PercentComplete = 0;

            switch (CurrentState)
            {
                // In the initial state, the remaining work is this sum: current level down to
                // FullChargeReset, plus two legs of the Upper−Lower range for each cycle after the
                // first, plus FullChargeReset up to Upper, plus Upper down to UpperParkValue. For
                // example, with current 90, reset 5, upper 80, lower 20, park 50 and 2 cycles, the
                // sum is 85 + 120 + 75 + 30 = 310.
                case ChargeTestStates.InitialState:
                    PercentComplete = CurrentChargeLevel - ChargeTest_FullChargeReset;

                    if (CyclesRemaining > 1)
                    {
                        PercentComplete += (((CyclesRemaining - 1) * ((ChargeTest_UpperChargeLevel - ChargeTest_LowerChargeLevel))) * 2);
                    }

                    PercentComplete += ChargeTest_UpperChargeLevel - ChargeTest_FullChargeReset;
                    PercentComplete += ChargeTest_UpperChargeLevel - ChargeTest_UpperParkValue;
                    break;

                // While discharging with cycles left, the sum is: the current level down to Lower,
                // one Upper−Lower span per remaining cycle, and the final Upper to park leg. For
                // example, current 60, lower 20, upper 80, park 50 and 1 cycle give 40 + 60 + 30 =
                // 130.
                case ChargeTestStates.DischargingState:
                    if (CyclesRemaining > 0)
                    {
                        PercentComplete = CurrentChargeLevel - ChargeTest_LowerChargeLevel;
                        PercentComplete += (CyclesRemaining * (ChargeTest_UpperChargeLevel - ChargeTest_LowerChargeLevel));
                        PercentComplete += ChargeTest_UpperChargeLevel - ChargeTest_UpperParkValue;
                    }
                    else
                    {
                        // With no cycles left, only the drop from the current level to the park
                        // value remains. For example, 70 with park 50 gives 20.
                        PercentComplete = CurrentChargeLevel - ChargeTest_UpperParkValue;
                    }
                    break;

                // While charging, the sum is: the climb from the current level to Upper, two legs
                // per cycle after this one, and the final Upper to park leg. For example, current
                // 60, upper 80, lower 20, park 50 and 2 cycles give 20 + 120 + 30 = 170.
                case ChargeTestStates.ChargingState:
                    PercentComplete = ChargeTest_UpperChargeLevel - CurrentChargeLevel;

                    if (CyclesRemaining > 1)
                    {
                        PercentComplete += (((CyclesRemaining - 1) * ((ChargeTest_UpperChargeLevel - ChargeTest_LowerChargeLevel))) * 2);
                    }
                    PercentComplete += ChargeTest_UpperChargeLevel - ChargeTest_UpperParkValue;
                    break;

                // Parking counts as no remaining work, so the reported percentage becomes 100.
                case ChargeTestStates.ParkingState:
                    PercentComplete = 0;
                    break;
            }
            return PercentComplete;
        }

        /// <summary>
        /// Turns remaining work into a percentage of ChargeTest_PercentTotal and prints it only
        /// when it differs from the last value. LastPercentComplete holds that shared state between
        /// calls.
        /// </summary>
        private void UpdatePercentageComplete(ChargeTestStates CurrentState, uint CurrentChargeLevel, uint CyclesRemaining)
        {
            // The percentage is (total − remaining) × 100 / total, using integer division. For
            // example, a total of 400 with 130 remaining gives 270 × 100 / 400 = 67.
            uint PercentComplete = ((ChargeTest_PercentTotal - CalculatePercentageCount(CurrentState, CurrentChargeLevel, CyclesRemaining)) * 100) / ChargeTest_PercentTotal;

            if (PercentComplete != LastPercentComplete)
            {
                // Values above 100 are stored in LastPercentComplete but not printed.
                if (PercentComplete <= 100)
                {
                    DebugPrint("Update Percentage " + PercentComplete.ToString());
                }
                LastPercentComplete = PercentComplete;
            }
        }

        /// <summary>
        /// The message goes both to debug output and to the debug log. The caller decides whether
        /// to stop.
        /// </summary>
        private void HandleTestError(string ErrorMessage, BatteryTestErrorCodes ErrorCode)
        {
            DebugPrint(ErrorMessage);
            WriteDebugLogs(ErrorMessage);
        }
        
        /// <summary>
        /// Reads C:\vision.ctl on each call and acts on the words it contains. The checks are
        /// ordered: terminate, then pause, then resume. The first two end the process, so a file
        /// containing both "terminate" and "pause" acts as terminate. A missing file means no
        /// action.
        /// </summary>
        private void VisionControlFileCheck(bool CheckResume, uint CyclesRemaining)
        {
            if (File.Exists(@"C:\vision.ctl"))
            {
                string contents = File.ReadAllText(@"C:\vision.ctl");

                // Contains is a case-sensitive substring test, so "Terminate" in capitals does not
                // match.
                if (contents.Contains("terminate"))
                {
                    DebugPrint("Battery Test Detected Terminate command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");
                    WriteDebugLogs("Battery Test Detected Terminate command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");

                    // Charge control is set back to Normal for slots 0, 1 and 2 and for the
                    // platform, unless the test is already parking.
                    if (CurrentState != ChargeTestStates.ParkingState)
                    {
                        SetBatteryChargeState(0, ChargeControl.Normal);
                        SetBatteryChargeState(1, ChargeControl.Normal);
                        SetBatteryChargeState(2, ChargeControl.Normal);
                        SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);
                    }
                    // Terminate resets the saved state to InitialState with a cycle count of 1, so
                    // the next run starts from the beginning.
                    WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(ChargeTestStates.InitialState));
                    WriteRegistryKey("HPBatteryTest", "CycleCount", 1);
                    Environment.Exit(0);
                }

                // Pause differs from terminate only in what it saves. The current state and
                // remaining cycles are stored so a later run can continue from them.
                if (contents.Contains("pause"))
                {
                    DebugPrint("Battery Test Detected Pause command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");
                    WriteDebugLogs("Battery Test Detected Pause command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");

                    if (CurrentState != ChargeTestStates.ParkingState)
                    {
                        SetBatteryChargeState(0, ChargeControl.Normal);
                        SetBatteryChargeState(1, ChargeControl.Normal);
                        SetBatteryChargeState(2, ChargeControl.Normal);
                        SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);
                    }
                    // CurrentState here is the shared field, not a parameter. It must be up to
                    // date when this check runs, or the wrong state is saved.
                    WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                    WriteRegistryKey("HPBatteryTest", "CycleCount", CyclesRemaining);
                    Environment.Exit(0);
                }

                // Resume is honoured only when the caller asks for it. Clearing ChargeTest_Init
                // lets other code re-run its initialisation.
                if ((CheckResume) && (contents.Contains("resume")))
                {
                    DebugPrint("Battery Test Detected Resume command in C:\\vision.ctl.  Restarting Test.");
                    WriteDebugLogs("Battery Test Detected Resume command in C:\\vision.ctl.  Restarting Test.");
                    ChargeTest_Init = false;
                }
            }
        }

        /// <summary>
        /// Counts down Seconds, printing each number, and returns true as soon as AC power is seen.
        /// It returns false once the countdown reaches zero without power. Zero seconds returns
        /// false at once after printing "0".
        /// </summary>
        private bool ACAdapterIdle(uint Seconds)
        {
            uint iterationCount = 0;
            uint counter = 0;
            DateTime startTime = DateTime.Now;

            for (; Seconds > 0; Seconds--)
            {
                Console.WriteLine(Seconds);

                // Power is checked at the start of each second, so a reconnection is noticed
                // within about one second.
                if (GetACPowerStatus() == true)
                {
                    return true;
                }
                else
                {
                    iterationCount = 0;
                    // The wait is measured from startTime, not from this pass. Each pass sleeps in
                    // 50 ms steps until (counter + 1) seconds have passed since the start, with at
                    // most 20 steps. This keeps the passes in step with the clock even if a power
                    // check is slow. For example, Seconds = 10 ends after about 10 seconds.
                    while (iterationCount < 20)
                    {
                        if ((DateTime.Now - startTime).TotalSeconds >= (counter + 1))
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(50);
                        }
                        iterationCount++;
                    }
                    counter++;
                }
            }
            // The final "0" completes the printed countdown. The short sleep follows it before the
            // result is returned.
            Console.WriteLine("0");
            Thread.Sleep(100);
            return false;
        }

        /// <summary>
        /// Checks that AC power is present, prompting the user if it is not, then grades the smart
        /// adapter. It returns true only when power is found and the adapter status is 1 or a value
        /// the switch does not list.
        /// </summary>
        private bool AC_AdapterTest()
        {
            bool ACPowerConnected;
            // This bounds the recovery loop below to three passes after the first reconnect
            // prompt.
            ushort AttemptCount = 3;
            uint SmartAdapterStatus = 99;

            // First validate AC Power is connected.
            ACPowerConnected = GetACPowerStatus();
            if (ACPowerConnected == true)
            {
                DebugPrint("AC Power connected.");
                WriteDebugLogs("AC Power connected.");
            }
            else
            {
                // ReadKey returns on any key, not just Enter, despite the prompt text.
                Console.WriteLine("Please connect the AC adapter that you wish to test, and then press Enter to continue.");
                Console.ReadKey();

                ACPowerConnected = GetACPowerStatus();
                if (ACPowerConnected == true)
                {
                    DebugPrint("AC Power connected.");
                    WriteDebugLogs("AC Power connected.");
                }
                else
                {
                    // Retry multiple times.
                    while (ACPowerConnected == false)
                    {
                        // Each pass tells the user to unplug the adapter, then waits up to 10
                        // seconds for power. If power is still absent, it asks the user to
                        // reconnect and checks once more.
                        Console.WriteLine("An AC adapter might shut down and remain without output due to conditions that can trigger overcurrent, over temperature, and short circuit.");
                        Console.WriteLine("To recover the adapter output, unplug the adapter from the power cord for approximately 10 seconds, and then reconnect them.");
                        Console.WriteLine("Please verify that you have unplugged the AC adapter from the power cord, and then press Enter to continue.");
                        Console.ReadKey();

                        // Power that appears during the idle wait ends the loop at once, without
                        // the reconnect prompt.
                        if (ACAdapterIdle(10))
                        {
                            DebugPrint("AC Power connected during idle phase.");
                            WriteDebugLogs("AC Power connected during idle phase.");
                            ACPowerConnected = true;
                            break;
                        }
                        else
                        {
                            Console.WriteLine("Please reconnect the AC adapter to the power cord, and then press Enter to continue.");
                            Console.ReadKey();

                            ACPowerConnected = GetACPowerStatus();
                            if (ACPowerConnected == true)
                            {
                                DebugPrint("AC Power connected.");
                                WriteDebugLogs("AC Power connected.");
                            }
                        }

                        // The loop stops either when a check finds power, through the while
                        // condition, or after the third pass. A check that succeeds on the last
                        // pass still counts, because ACPowerConnected is already true.
                        AttemptCount--;
                        if (AttemptCount == 0)
                        {
                            break;
                        }
                    }
                }
            }

            // Without AC power, the adapter status is never read and the test fails.
            if (ACPowerConnected == false)
            {
                HandleTestError("AC Power is not connected.", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_AC_REQUIRED);
                return false;
            }
            // Validate AC Adapter is acceptable for running system.
            GetSmartAdapterStatus(ref SmartAdapterStatus);

            // test AC adapter status
            if (SmartAdapterStatus != 99)
            {
                // 99 is the value set before the call. If GetSmartAdapterStatus leaves it
                // unchanged, the switch is skipped and the method returns false below. Statuses 0,
                // 2, 3 and 4 fail with their own error codes, and 1 passes.
                switch (SmartAdapterStatus)
                {
                    case 0: //unsupported
                        DebugPrint("The Smart Adapter feature is not supported on this product.");
                        WriteDebugLogs("The Smart Adapter feature is not supported on this product.");

                        HandleTestError("AC Adapter is not supported", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_UNSUPPORTED);
                        return false;

                    case 1: //Supported. No risk
                        DebugPrint("The Smart Adapter power rating meets system requirement.");
                        WriteDebugLogs("The Smart Adapter power rating meets system requirement.");
                        return true;

                    case 2: //pwr Low risk
                        DebugPrint("The Smart Adapter power rating is below requirement.");
                        WriteDebugLogs("The Smart Adapter power rating is below requirement.");
                        HandleTestError("AC Adapter power rating below requirement.", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_LOW_POWER_RATING);
                        return false;

                    case 3: //pwr High Risk
                        DebugPrint("The Smart Adapter power rating is too small for the system.");
                        WriteDebugLogs("The Smart Adapter power rating is too small for the system.");
                        HandleTestError("AC Adapter power rating too small.", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_POWER_RATING_TOO_SMALL);
                        return false;

                    case 4: //Fault
                        DebugPrint("The Smart Adapter is not functioning correctly.");
                        WriteDebugLogs("The Smart Adapter is not functioning correctly.");
                        HandleTestError("AC Adapter not functioning.", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_NOT_FUNCTIONING);
                        return false;
                    // Any status the switch does not list passes.
                    default:
                        return true;
                }
            }
            // This is reached only when the status was still 99 after the query.
            return false;
        }
    }
}
