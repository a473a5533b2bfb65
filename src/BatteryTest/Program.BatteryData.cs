/*
 * Reads per-battery diagnostic XML into the BatteryData and BatteryInfo arrays and drives the
 * charge-control commands around each read. GetBatteryTestData is the entry point: when charge
 * control is supported, each selected battery is switched to forced charge, its status byte is
 * checked, its XML is fetched with GetBatteryInfo and parsed by ParseBatteryData, and it is then
 * set back to normal charging. A failed status check downgrades the shared ChargeControlSupported
 * field to Failed, while TestMode and TestChargeControl replace hardware results with preset ones.
 * GetBatteryCapacity and CheckBatteryAlarms read the parsed values afterwards.
 */
namespace BatteryTest
{
    using System;
    using System.Diagnostics.Eventing.Reader;
    using System.IO;
    using System.Management;
    using System.Runtime.Remoting.Metadata.W3cXsd2001;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using Microsoft.Win32;

    internal partial class Program
    {
        /// <summary>
        /// Copies the first matching element of each known tag from the battery's XML into the two
        /// arrays at BatteryIndex, then in test mode may overwrite the label, serial number and
        /// manufacturer from a local file. Every tag is expected to be present, and the numeric
        /// tags go through Convert.ToUInt16, which throws FormatException or OverflowException for
        /// text that is not a whole number from 0 to 65535, such as "-5".
        /// </summary>
        private void ParseBatteryData(byte BatteryIndex, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            // A null document means GetBatteryInfo failed for this battery, so only the test-file
            // override below can still set fields.
            if (null != BatteryXmlData[BatteryIndex])
            {
                XmlNodeList Value = null;

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("Manufacturer");
                BatteryData[BatteryIndex].Manufacturer = Value[0].InnerText;

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("SerialNumber");
                BatteryData[BatteryIndex].SerialNumber = Value[0].InnerText;

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("CTLabel");
                BatteryData[BatteryIndex].CTLabel = Value[0].InnerText;

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("RemainingCapacity");
                BatteryData[BatteryIndex].RemainingCapacity = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage1");
                BatteryInfo[BatteryIndex].CellVoltage1 = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage2");
                BatteryInfo[BatteryIndex].CellVoltage2 = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage3");
                BatteryInfo[BatteryIndex].CellVoltage3 = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage4");
                BatteryInfo[BatteryIndex].CellVoltage4 = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("Current");
                BatteryInfo[BatteryIndex].Current = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("CycleCount");
                BatteryInfo[BatteryIndex].CycleCount = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("DesignCapacity");
                BatteryInfo[BatteryIndex].DesignCapacity = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("DesignVoltage");
                BatteryInfo[BatteryIndex].DesignVoltage = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("LastFullChargeCapacity");
                BatteryInfo[BatteryIndex].FullChargeCapacity = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("MaxError");
                BatteryInfo[BatteryIndex].MaxError = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("StatusWord");
                BatteryInfo[BatteryIndex].StatusWord = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("Temperature");
                BatteryInfo[BatteryIndex].Temperature = Convert.ToUInt16(Value[0].InnerText);

                Value = BatteryXmlData[BatteryIndex].GetElementsByTagName("Voltage");
                BatteryInfo[BatteryIndex].Voltage = Convert.ToUInt16(Value[0].InnerText);


            }

            // A relative name, so the file is looked up in the process's current directory.
            string FileName = "CTLabelTestData.xml";
            if (GetTestModeInput() && File.Exists(FileName) )
            {
                 WriteDebugLogs("Getting Battery CT value and serial number from CTLabelTestData.xml");

                // Any error while loading or reading the file is logged and swallowed, so the
                // fields keep whatever the battery XML supplied.
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(FileName);
                    XmlNodeList primaryCTLabel, primarySerialNumber, primaryManufacturer;
                    XmlNodeList secondaryCTLabel, secondarySerialNumber, secondaryManufacturer;

                    // Only indexes 0 and 1 have override tags; for any other index the file is
                    // loaded but nothing is changed.
                    if (BatteryIndex == 0)
                    {
                        primaryCTLabel = doc.GetElementsByTagName("PrimaryCTLabel");
                        // Each override applies only when its tag exists, so a file may override
                        // just one of the three fields.
                        if (primaryCTLabel != null && primaryCTLabel.Count > 0)
                        {
                            BatteryData[BatteryIndex].CTLabel = primaryCTLabel[0].InnerText;
                        }

                        primarySerialNumber = doc.GetElementsByTagName("PrimarySerialNumber");
                        if (primarySerialNumber != null && primarySerialNumber.Count > 0)
                        {
                            BatteryData[BatteryIndex].SerialNumber = primarySerialNumber[0].InnerText;
                        }

                        primaryManufacturer = doc.GetElementsByTagName("PrimaryManufacturer");
                        if (primaryManufacturer != null && primaryManufacturer.Count > 0)
                        {
                            BatteryData[BatteryIndex].Manufacturer = primaryManufacturer[0].InnerText;
                        }
                    }

                    else if (BatteryIndex == 1)
                    {
                        secondaryCTLabel = doc.GetElementsByTagName("SecondaryCTLabel");
                        if (secondaryCTLabel != null && secondaryCTLabel.Count > 0)
                        {
                            BatteryData[BatteryIndex].CTLabel = secondaryCTLabel[0].InnerText;
                        }

                        secondarySerialNumber = doc.GetElementsByTagName("SecondarySerialNumber");
                        if (secondarySerialNumber != null && secondarySerialNumber.Count > 0)
                        {
                            BatteryData[BatteryIndex].SerialNumber = secondarySerialNumber[0].InnerText;
                        }

                        secondaryManufacturer = doc.GetElementsByTagName("SecondaryManufacturer");
                        if (secondaryManufacturer != null && secondaryManufacturer.Count > 0)
                        {
                            BatteryData[BatteryIndex].Manufacturer = secondaryManufacturer[0].InnerText;
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteDebugLogs("An exception occurred 'GetTestData' : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reports whether charge control answers and returns its raw 32-bit status through Status,
        /// which stays 0 on every path that does not succeed. The override command is tried first
        /// and the plain command second; only if both fail is NotSupported returned.
        /// </summary>
        private ChargeControlSupport GetChargeControlStatus(out uint Status)
        {
            Status = 0;

            // In test mode no command is sent and the preset support value is returned with Status
            // 0.
            if (TestMode)
            {
                return TestChargeControl;
            }

            enReturnCode Result = enReturnCode.e_NOT_SUPPORTED;
            object Value;

            Result = CaslCommandGetWrapper("Diags.BatteryChargeControlOverride", out Value);
            if (Result == enReturnCode.e_OK)
            {
                // Rebuilds the 32-bit value with Data[0] as the lowest byte, the layout
                // GetBatteryTestData relies on when it masks one byte per battery.
                byte []Data = BitConverter.GetBytes((UInt32)Value);
                Status = (uint)((Data[3] << 24) | (Data[2] << 16) | (Data[1] << 8) | Data[0]);
                return (ChargeControlSupport.Supported);
            }
            else
            {
                DebugPrint("Get(Diags.BatteryChargeControlOverride) Failed with code " + Result);
                WriteDebugLogs("Get(Diags.BatteryChargeControlOverride) Failed with code " + Result);
            }

            Result = CaslCommandGetWrapper("Diags.BatteryChargeControl", out Value);
            if (Result == enReturnCode.e_OK)
            {
                // The boxed result has to be a UInt32; unboxing any other type throws
                // InvalidCastException.
                Status = (UInt32)Value;                
                return (ChargeControlSupport.Supported);
            }
            else
            {
                DebugPrint("Get(Diags.BatteryChargeControl) Failed with code " + Result);
                WriteDebugLogs("Get(Diags.BatteryChargeControl) Failed with code " + Result);
            }

            return ChargeControlSupport.NotSupported;
        }
        /// <summary>
        /// Sends ChargeState for one battery through the override command, falling back to the
        /// plain command only when the override reports not supported or invalid parameter. Any
        /// other error from the override is logged and returned without trying the fallback.
        /// </summary>
        private enReturnCode SetBatteryChargeState(byte BatteryIndex, ChargeControl ChargeState)
        {
            ChargeCommand Cmd = new ChargeCommand();
            // Input is the value passed to both commands; SelectedBattery and Command are set
            // before each send.
            Cmd.Input = 0;
            // Index 99 is sent to the override command as battery 0, while the fallback below
            // sends BatteryIndex unchanged.
            Cmd.SelectedBattery = (BatteryIndex == 99) ? (byte)0 : BatteryIndex;
            Cmd.Command = (byte)ChargeState;

            enReturnCode Result = CaslCommandSetWrapper("Diags.BatteryChargeControlOverride", Cmd.Input);
            if (Result == enReturnCode.e_NOT_SUPPORTED || Result == enReturnCode.e_INVALID_PARAMETER)
            {
                Cmd.SelectedBattery = BatteryIndex;
                Cmd.Command = (byte)ChargeState;
                Result = CaslCommandSetWrapper("Diags.BatteryChargeControl", Cmd.Input);
                if( Result != enReturnCode.e_OK)
                {
                    DebugPrint("Set(Diags.BatteryChargeControl) - Battery " + BatteryIndex + " State " + ChargeState + " Failed with code " + Result );
                    WriteDebugLogs("Set(Diags.BatteryChargeControl) - Battery " + BatteryIndex + " State " + ChargeState + " Failed with code " + Result);

                    return Result;
                }
            }
            else if (Result != enReturnCode.e_OK)
            {
                DebugPrint("Set(Diags.BatteryChargeControlOverride) - Battery " + Cmd.SelectedBattery + " State " + ChargeState + " Failed with code " + Result);
                WriteDebugLogs("Set(Diags.BatteryChargeControlOverride) - Battery " + Cmd.SelectedBattery + " State " + ChargeState + " Failed with code " + Result);

                return Result;
            }

            // Reached only after one of the two commands returned e_OK.
            DebugPrint("Sleeping 3 seconds - Charge control change: " + BatteryIndex + " : " + ChargeState);
            WriteDebugLogs("Sleeping 3 seconds - Charge control change: " + BatteryIndex + " : " + ChargeState);
            // The three-second pause gives the change time to settle before the caller reads
            // status, so a forced-then-normal cycle on one battery adds at least six seconds.
            Thread.Sleep(3000);

            return Result;
        }      
        /// <summary>
        /// Fills the arrays for the batteries chosen by SelectedBattery: 0, 1 or 2 picks one
        /// battery and 255 picks all three. This selection applies only when charge control is
        /// supported; otherwise every battery below SystemBatterySupport is read with no
        /// charge-state changes.
        /// </summary>
        private void GetBatteryTestData(
                                UInt16 SelectedBattery, 
                                XmlDocument[] BatteryXmlData,
                                BatteryData[] BatteryData,
                                BatteryInfo[] BatteryInfo)
        {
            UInt32 Status;
            UInt32 Result;
            Object TestData;

            // The return values of SetBatteryChargeState are not checked here; the status read
            // after forced charge is what detects a problem.
            if(ChargeControlSupported == ChargeControlSupport.Supported)
            {
                if (SelectedBattery == 0 || SelectedBattery == 255)
                {
                    SetBatteryChargeState(0, ChargeControl.ForcedCharge);
                    Result = (uint)GetChargeControlStatus(out Status);
                    if (Result == (uint)ChargeControlSupport.NotSupported)
                    {
                        DebugPrint("GetChargeControlStatus Failed.");
                        WriteDebugLogs("GetChargeControlStatus Failed.");
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    else if(((Status & 0x000000FF) != 0x00000001) && 
                            ((Status & 0x000000FF) != 0x000000FF))
                    {
                        DebugPrint("Forced Charge Primary Battery Failed. Status " + Status.ToString("X"));
                        WriteDebugLogs("Forced Charge Primary Battery Failed. Status " + Status.ToString("X"));
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }

                    // The XML is read even when the status check failed, so data is still gathered
                    // while the support flag records the failure.
                    Result = GetBatteryInfo(0, out TestData);
                    // A zero result means success and TestData holds the XML text; any other value
                    // is stored as the battery's TestResult.
                    if(Result == 0)
                    {
                        BatteryXmlData[0] = new XmlDocument();
                        BatteryXmlData[0].LoadXml((string)TestData);
                        ParseBatteryData(0, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[0].TestResult = Result;
                    }
                    // Normal charging is restored whether or not the read succeeded.
                    SetBatteryChargeState(0, ChargeControl.Normal);
                }

                if (SelectedBattery == 1 || SelectedBattery == 255)
                {
                    SetBatteryChargeState(1, ChargeControl.ForcedCharge);
                    Result = (uint)GetChargeControlStatus(out Status);
                    if (Result == (uint)ChargeControlSupport.NotSupported)
                    {
                        DebugPrint("GetChargeControlStatus Failed.");
                        WriteDebugLogs("GetChargeControlStatus Failed.");
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    else if(((Status & 0x0000FF00) != 0x00000100) && 
                            ((Status & 0x0000FF00) != 0x0000FF00))
                    {
                        DebugPrint("Forced Charge Secondary Battery Failed. Status " + Status.ToString("X"));
                        WriteDebugLogs("Forced Charge Secondary Battery Failed. Status " + Status.ToString("X"));
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }

                    Result = GetBatteryInfo(1, out TestData);
                    if(Result == 0)
                    {
                        BatteryXmlData[1] = new XmlDocument();
                        BatteryXmlData[1].LoadXml((string)TestData);
                        ParseBatteryData(1, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[1].TestResult = Result;
                    }
                    SetBatteryChargeState(1, ChargeControl.Normal);
                }

                if (SelectedBattery == 2 || SelectedBattery == 255)
                {
                    SetBatteryChargeState(2, ChargeControl.ForcedCharge);
                    Result = (UInt32)GetChargeControlStatus(out Status);
                    if (Result == (uint)ChargeControlSupport.NotSupported)
                    {
                        DebugPrint("GetChargeControlStatus Failed.");
                        WriteDebugLogs("GetChargeControlStatus Failed.");
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    else if(((Status & 0x00FF0000) != 0x00010000) && 
                            ((Status & 0x00FF0000) != 0x00FF0000))
                    {
                        DebugPrint("Forced Charge Third Battery Failed. Status " + Status.ToString("X"));
                        WriteDebugLogs("Forced Charge Third Battery Failed. Status " + Status.ToString("X"));
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }

                    Result = GetBatteryInfo(2, out TestData);
                    if(Result == 0)
                    {
                        BatteryXmlData[2] = new XmlDocument();
                        BatteryXmlData[2].LoadXml((string)TestData);
                        ParseBatteryData(2, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[2].TestResult = Result;
                    }
                    SetBatteryChargeState(2, ChargeControl.Normal);
                }
            }
            else
            {
                // SelectedBattery is ignored on this path; each battery index from 0 up to
                // SystemBatterySupport minus one is read.
                for(byte BatteryIndex = 0; BatteryIndex < SystemBatterySupport; BatteryIndex++)
                {
                    Result = GetBatteryInfo(BatteryIndex, out TestData);
                    if(Result == 0)
                    {
                        BatteryXmlData[BatteryIndex] = new XmlDocument();
                        BatteryXmlData[BatteryIndex].LoadXml((string)TestData);
                        ParseBatteryData(BatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[BatteryIndex].TestResult = Result;
                    }
                }
            }

            // In test mode any Failed set above is replaced by the preset value, so the next call
            // takes the same branch again.
            if (TestMode == true)
            {
                ChargeControlSupported = TestChargeControl;
            }

        }

        /// <summary>
        /// Integer percentage of the last full-charge capacity, truncated toward zero: remaining
        /// 4500 and full 5000 give 450000 / 5000 = 90. The value can exceed 100 when remaining is
        /// above full (5100 gives 102), and a FullChargeCapacity of 0 throws DivideByZeroException.
        /// The product fits easily in int, since 65535 * 100 is 6,553,500.
        /// </summary>
        private UInt32 GetBatteryCapacity(byte ChargeIndex, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            return (UInt32)((BatteryData[ChargeIndex].RemainingCapacity * 100) / BatteryInfo[ChargeIndex].FullChargeCapacity);
        }

        /// <summary>
        /// Returns false when the parsed StatusWord has either the over-charged or the
        /// over-temperature alarm bit set, and true only when both bits are clear.
        /// </summary>
        private bool CheckBatteryAlarms(byte ChargeIndex, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            if ((BatteryInfo[ChargeIndex].StatusWord & BATT_STATUS_OVER_CHARGED_ALARM) != 0)
            {
                return false;
            }

            if ((BatteryInfo[ChargeIndex].StatusWord & BATT_STATUS_OVER_TEMP_ALARM) != 0)
            {
                return false;
            }

            return true;
        }
    }
}
