/*
 * Runs a charge and discharge cycle test on one battery, and sorts battery packs by the supplier
 * code in their manufacturer string and by their cell voltages. Before the test starts, it checks
 * AC power, charge control support, the platform, the alarm bits, the cycle count, battery
 * presence and the full-charge-capacity ratio, and any failure stops it. It then drives a loop
 * over ChargeTestStates. Each state forces the battery to charge or discharge, polls its capacity
 * every ten seconds until a limit is crossed, and stores the next state. The state and the
 * remaining cycle count are written to the registry at start and at each transition. A run with
 * ChargeTest_Init false continues from the stored values. The voltage check combines the supplier
 * lookup with a year taken from the serial number to set the LowVoltageDisable and DeepDischarge
 * flags in BatteryData.
 */
using System;
using System.Xml;
using System.IO;

namespace BatteryTest
{
    partial class Program
    {
        /// <summary>
        /// Charges or Discharges the battery in three phases, and logs the debug information to a file.
        /// </summary>
        /// <param name="BatteryXmlData">Xml Attributes stored here</param> 
        /// <param name="BatteryData">Retrieve the battery data using ACPI.</param> 
        /// <param name="BatteryInfo">Retrieve the battery info using ACPI.</param> 
        private bool BatteryChargeTest(byte ChargeIndex, bool ACPowerOn, UInt16 BatteryCount, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            // Returns true only when the state loop reaches ParkingState and every checked
            // charge-control call there succeeds; each failure is reported through HandleTestError
            // and returns false. ChargeIndex selects the entry used in all three arrays.
            // temp32Buffer is reused: first it holds the full-charge-capacity percentage, and
            // later it counts polls between log writes.
            UInt32 temp32Buffer;
            // CycleCount is the number of forced charges still to run. It drops by one each time
            // the test moves into DischargingState, and DischargingState uses it to choose between
            // discharging to ChargeTest_LowerChargeLevel for another charge and discharging to
            // ChargeTest_UpperParkValue before parking.
            UInt32 CycleCount = 0;
            UInt32 ChargeLevel = 0;
            object objectBuffer;
            DateTime LastTime;
            // Set only in ParkingState, and it is the only way the state loop ends with a passing
            // result.
            bool CurrentStateComplete = false;

            // SystemID is used only by the platform check below.
            String SystemID = GetSystemID();

            // The AC state is the caller's flag; no reading is taken here, and no charge control
            // is touched before this check passes.
            if (ACPowerOn == false)
            {
                HandleTestError("ChargeTest requires AC Power.", BatteryTestErrorCodes.ERROR_CHARGETEST_AC_REQUIRED);
                return (false);
            }

            if (ChargeControlSupported == ChargeControlSupport.NotSupported) //Test only supported on systems with multi-batteries
            {
                HandleTestError("Charge Control is not supported, test only available with a single battery.", BatteryTestErrorCodes.ERROR_CHARGETEST_MULTICHARGE_REQUIRED);
                return (false);
            }

            // On platforms matched by this check, ChargeIndex 1 and 2 are refused; index 0 and any
            // other value carry on to the remaining checks.
            if (isPerseusCPC(SystemID))
            {
                if (ChargeIndex == 1 || ChargeIndex == 2)
                {
                    HandleTestError("Charge test is not supported on current battery.", BatteryTestErrorCodes.ERROR_CHARGETEST_NOT_SUPPORTED);
                    return (false);
                }
            }

            // The log is deleted before the resume logic runs, so a resumed run also starts with
            // an empty log file.
            if (File.Exists("C:\\BatteryCharge.log")) //start with a clean file for charge test log file
            {
                File.Delete("C:\\BatteryCharge.log");
            }

            //Clear out charge controls
            SetBatteryChargeState(BatteryIndex.BOTH, ChargeControl.Normal);
            // Each charge-control target is set back to Normal before any reading is taken. The
            // return codes are ignored here, while the same calls inside the state loop are
            // checked.
            SetBatteryChargeState(BatteryIndex.INTERNAL, ChargeControl.Normal);

            // The EXTERNAL target is reset only when SystemBatterySupport is greater than 2.
            if (SystemBatterySupport > 2)
            {
                SetBatteryChargeState(BatteryIndex.EXTERNAL, ChargeControl.Normal);
            }

            SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);

            // Reads the current data for ChargeIndex, which the status word, cycle count, presence
            // and capacity checks below inspect.
            GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);

            // One mask tests both alarm bits. Either bit set ends the test before any forced
            // charge or discharge is applied.
            if ((BatteryInfo[ChargeIndex].StatusWord & (BATT_STATUS_OVER_CHARGED_ALARM | BATT_STATUS_OVER_TEMP_ALARM)) != 0) //over charge or over temperature alarm
            {
                HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                return (false);
            }

            // A cycle count equal to ChargeTest_FailCycleCount still passes; only a greater value
            // fails.
            if (BatteryInfo[ChargeIndex].CycleCount > ChargeTest_FailCycleCount)
            {
                HandleTestError("Battery Cycle Count Failure. Value:" + BatteryInfo[ChargeIndex].CycleCount + " Limit:" + ChargeTest_FailCycleCount, BatteryTestErrorCodes.ERROR_CHARGETEST_CYCLE_COUNT_FAILURE);
                return (false);
            }

            if (BatteryData[ChargeIndex].Present == false) //Error test item not present in system
            {
                HandleTestError("Battery Specified for Charge Test is not Present.", BatteryTestErrorCodes.ERROR_CHARGETEST_INVALID_BATTERY_INDEX);
                return (false);
            }

            // The zero test guards the division in the else branch.
            if (BatteryInfo[ChargeIndex].DesignCapacity == 0)
            {
                HandleTestError("Battery DesignCapacity reports zero!", BatteryTestErrorCodes.ERROR_CHARGETEST_FULL_CHARGE_CAPACITY_FAILURE);
                return (false);
            }
            else //determine Full Charge Capacity for failure criteria
            {
                // Integer division truncates. For example, FullChargeCapacity 4480 and
                // DesignCapacity 5000 give 448000 / 5000 = 89, not 89.6, and 89 is what is
                // compared with the limit. A battery above its design capacity yields more than
                // 100.
                temp32Buffer = (UInt32)((BatteryInfo[ChargeIndex].FullChargeCapacity * 100) / BatteryInfo[ChargeIndex].DesignCapacity);

                // A percentage equal to the limit passes; only a lower value fails.
                if (temp32Buffer < ChargeTest_FailFullChargeCapacity)
                {
                    HandleTestError("Battery Full Charge Capacity Failure. Value:" + temp32Buffer + " Limit:" + ChargeTest_FailFullChargeCapacity, BatteryTestErrorCodes.ERROR_CHARGETEST_FULL_CHARGE_CAPACITY_FAILURE);
                    return (false);
                }
            }

            //Assume we are starting in ChargeState.InitialState
            CurrentState = ChargeTestStates.InitialState;
            // Called once here with true and 1 before the start state is chosen. Every polling
            // loop below calls it with false and the current CycleCount on each pass.
            VisionControlFileCheck(true, 1);

            //See if we need to initialize the registry keys.
            if (ChargeTest_Init == true)
            {
                //Start test from Initial State
                CurrentState = ChargeTestStates.InitialState;
                // A fresh run takes the remaining cycles from ChargeTest_CycleCount and stores
                // both values at once, so the registry holds a valid start point before the first
                // transition.
                CycleCount = ChargeTest_CycleCount;

                //save current states of charge test
                WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                WriteRegistryKey("HPBatteryTest", "CycleCount", CycleCount);
            }
            else
            {
                //read registry keys
                ReadRegistryKey("HPBatteryTest", "State", out objectBuffer);

                // Only the State value is checked for null. The CycleCount value is converted
                // without a null check, and Convert.ToUInt32 of a null object returns 0, so a
                // missing CycleCount value resumes with no charges left.
                if (objectBuffer != null) //key must be present in whitebox
                {
                    // The stored number is cast straight back to the enum that was written with
                    // Convert.ToUInt32.
                    CurrentState = (ChargeTestStates)Convert.ToUInt32(objectBuffer);

                    ReadRegistryKey("HPBatteryTest", "CycleCount", out objectBuffer);
                    CycleCount = Convert.ToUInt32(objectBuffer);
                }
                else //Not a valid RegistryKey, use default
                {
                    //Start test from Initial State
                    CurrentState = ChargeTestStates.InitialState;
                    // With no stored state the run starts over like a fresh one, but nothing is
                    // written to the registry until the first state change.
                    CycleCount = ChargeTest_CycleCount;
                }
            }

            //resuming a test, recalculate the percentage complete
            if (CurrentState != ChargeTestStates.InitialState)
            {
                // A resumed run rebuilds ChargeTest_PercentTotal from the stored state, a fresh
                // capacity reading and the remaining cycles. A run that starts in InitialState
                // computes the percentage inside that case instead.
                GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                ChargeLevel = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                ChargeTest_PercentTotal = CalculatePercentageCount(CurrentState, ChargeLevel, CycleCount);
            }

            //Begin test loop
            while (CurrentStateComplete == false)
            {
                // Each case does its phase, stores the next state and breaks, and the while loop
                // re-enters the switch with that state. For example, CycleCount 2 with the level
                // between FullChargeReset and UpperChargeLevel runs this way: Initial discharges
                // to FullChargeReset, then Charging (count 1), Discharging to LowerChargeLevel,
                // Charging (count 0), Discharging to UpperParkValue, and finally Parking. That is
                // two forced charges.
                switch (CurrentState)
                {
                    // InitialState picks one of three paths by comparing the current level with
                    // ChargeTest_UpperChargeLevel and ChargeTest_FullChargeReset. The level at or
                    // above the upper limit is tested first.
                    case ChargeTestStates.InitialState:
                        //Set AC to normal operation.
                        DebugPrint("ChargeTest - Initial State.");
                        WriteDebugLogs("ChargeTest - Initial State.");

                        // The platform is set to Normal again here, and this time the result is
                        // checked.
                        if (SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal) != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting AC to Normal Operation.", BatteryTestErrorCodes.ERROR_CHARGETEST_AC_NORMAL_FAILURE);
                            return (false);
                        }

                        GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        ChargeLevel = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                        // One log entry is written on entering each state, whatever path the state
                        // then takes.
                        GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeLevel);

                        //Is the battery already charged?
                        if (ChargeLevel >= ChargeTest_UpperChargeLevel)
                        {
                            //change charge state to discharging state
                            CurrentState = ChargeTestStates.DischargingState;

                            //save current states of charge test
                            WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));

                            //update CycleCount
                            if (CycleCount > 0)
                            {
                                // A battery already at the upper level counts as a completed
                                // charge, so the count drops here as it does at the end of
                                // ChargingState. With CycleCount 1, the test goes to
                                // DischargingState with 0 and parks without any forced charge. The
                                // guard stops the unsigned counter from wrapping below zero.
                                CycleCount--;
                            }

                            // The new count is stored with the new state, so a resume sees both.
                            WriteRegistryKey("HPBatteryTest", "CycleCount", CycleCount);

                            //calculate the percentage complete
                            ChargeTest_PercentTotal = CalculatePercentageCount(CurrentState, ChargeLevel, CycleCount);
                        }
                        else if (ChargeLevel < ChargeTest_FullChargeReset)
                        {
                            //change charge state to charging state
                            CurrentState = ChargeTestStates.ChargingState;
                            
                            //save current states of charge test
                            WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));

                            //calculate the percentage complete
                            ChargeTest_PercentTotal = CalculatePercentageCount(CurrentState, ChargeLevel, CycleCount);
                        }
                        else //if battery charge is greater than the LowerChargeLevel, but not greater than UpperChargeLevel
                        {
                            //calculate the percentage complete
                            ChargeTest_PercentTotal = CalculatePercentageCount(CurrentState, ChargeLevel, CycleCount);
                            
                            // This is the middle band: the level is at or above FullChargeReset
                            // but below UpperChargeLevel. The battery is forced to discharge down
                            // to FullChargeReset and then moves to ChargingState. A level exactly
                            // equal to FullChargeReset skips the polling loop and goes straight to
                            // charging.
                            if (SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                            {
                                HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                return (false);
                            }

                            // Counts polls since the last log write. It is reset to zero each time
                            // a log entry is written.
                            temp32Buffer = 0; //LogCycle counter.
                            DebugPrint("Initial State: Discharging Battery to FullChargeReset.");
                            WriteDebugLogs("Initial State: Discharging Battery to FullChargeReset.");

                            //Keep Discharging Battery until charge is below FullChargeReset. Turn off AC Power to Discharge
                            while (ChargeLevel > ChargeTest_FullChargeReset)
                            {
                                //Force Discharging
                                if (SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                                {
                                    HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                    return (false);
                                }

                                // Called on every poll with the current remaining cycle count.
                                VisionControlFileCheck(false, CycleCount);

                                //Check for Battery Alarms
                                if (CheckBatteryAlarms(ChargeIndex, BatteryData, BatteryInfo) == false)
                                {
                                    // On an alarm, the battery and the platform are both set back
                                    // to Normal before returning. Those two calls are not checked,
                                    // so a failure there does not change the error already
                                    // reported.
                                    HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                                    SetBatteryChargeState(ChargeIndex, ChargeControl.Normal);
                                    SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);
                                    return (false);
                                }

                                // The ten-second sleep sets the polling period, and the thread
                                // blocks for the whole phase. With ChargeTest_LogFrequency 6, a
                                // log entry is written about once a minute, plus the time each
                                // data read takes.
                                System.Threading.Thread.Sleep(10000);	//Delay 10000ms
                                temp32Buffer++;
                                GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                                // The loop condition is tested against this fresh reading, so the
                                // loop ends on the first poll at or below FullChargeReset.
                                ChargeLevel = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                                
                                // Progress is updated after every reading, not only when a log
                                // entry is written.
                                UpdatePercentageComplete(CurrentState, ChargeLevel, CycleCount);

                                // A greater-or-equal test lets a frequency of 0 or 1 log on every
                                // poll, since the counter is already 1 after the first increment.
                                if (temp32Buffer >= ChargeTest_LogFrequency)
                                {
                                    GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeLevel);
                                    temp32Buffer = 0;   //clear counter
                                }
                            }

                            //change charge state to charging state
                            CurrentState = ChargeTestStates.ChargingState;
                            
                            //save current states of charge test
                            WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                        }

                        // InitialState always moves on to ChargingState or DischargingState, and
                        // no state leads back to it, so it runs at most once per call.
                        break;

                    // DischargingState is entered after each completed charge, or from
                    // InitialState when the battery is already at the upper level.
                    case ChargeTestStates.DischargingState:
                        DebugPrint("ChargeTest - Discharge State.");
                        WriteDebugLogs("ChargeTest - Discharge State.");

                        GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        ChargeLevel = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                        GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeLevel);

                        // A count above zero means charges remain: discharge to
                        // ChargeTest_LowerChargeLevel, then charge again. At zero, this is the
                        // last discharge: it stops at ChargeTest_UpperParkValue and the test
                        // parks.
                        if (CycleCount > 0)
                        {
                            //Force Discharging
                            if (SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                            {
                                HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                return (false);
                            }

                            // Same poll counter as in the other loops, restarted for this phase.
                            temp32Buffer = 0; //LogCycle counter.
                            DebugPrint("Discharge State: Discharging Battery to LowerChargeLevel.");
                            WriteDebugLogs("Discharge State: Discharging Battery to LowerChargeLevel.");

                            //Keep Discharging Battery until charge is below LowerChargeLevel
                            while (ChargeLevel > ChargeTest_LowerChargeLevel)
                            {
                                //Force Discharging
                                if (SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                                {
                                    HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                    return (false);
                                }

                                // Called on every poll, as in the other discharge loops.
                                VisionControlFileCheck(false, CycleCount);

                                //Check for Battery Alarms
                                if (CheckBatteryAlarms(ChargeIndex, BatteryData, BatteryInfo) == false)
                                {
                                    // Same alarm exit as in InitialState: battery and platform go
                                    // back to Normal, unchecked, before returning false.
                                    HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                                    SetBatteryChargeState(ChargeIndex, ChargeControl.Normal);
                                    SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);
                                    return (false);
                                }

                                // Same ten-second polling period; the fresh reading taken after it
                                // decides whether this loop continues.
                                System.Threading.Thread.Sleep(10000);	//Delay 10000ms
                                temp32Buffer++;
                                GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                                ChargeLevel = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                                
                                UpdatePercentageComplete(CurrentState, ChargeLevel, CycleCount);

                                // Logs every ChargeTest_LogFrequency polls, then the counter
                                // restarts.
                                if (temp32Buffer >= ChargeTest_LogFrequency)
                                {
                                    GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeLevel);
                                    temp32Buffer = 0;   //clear counter
                                }
                            }

                            //change charge state to charging state
                            CurrentState = ChargeTestStates.ChargingState;

                            //save current states of charge test
                            WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                        }
                        else
                        {
                            //Force Discharging
                            if (SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                            {
                                // The count is zero here, so this is the final discharge before
                                // parking.
                                HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                return (false);
                            }

                            // The loop ends once the level is at or below UpperParkValue. A
                            // battery already at or below that value goes to ParkingState without
                            // polling.
                            temp32Buffer = 0; //LogCycle counter.
                            DebugPrint("Discharge State: Discharging Battery to UpperParkValue.");
                            WriteDebugLogs("Discharge State: Discharging Battery to UpperParkValue.");

                            //Keep Discharging until its less than UpperParkValue
                            while (ChargeLevel > ChargeTest_UpperParkValue)
                            {
                                //Force Discharging
                                if (SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                                {
                                    HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                    return (false);
                                }

                                // Called on every poll of the final discharge as well.
                                VisionControlFileCheck(false, CycleCount);

                                //Check for Battery Alarms
                                if (CheckBatteryAlarms(ChargeIndex, BatteryData, BatteryInfo) == false)
                                {
                                    // Alarm exit, same as in the other loops.
                                    HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                                    SetBatteryChargeState(ChargeIndex, ChargeControl.Normal);
                                    SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);
                                    return (false);
                                }

                                // Ten-second polling period again.
                                System.Threading.Thread.Sleep(10000);	//Delay 10000ms
                                temp32Buffer++;
                                GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                                ChargeLevel = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                                
                                UpdatePercentageComplete(CurrentState, ChargeLevel, CycleCount);

                                // Logging in this loop follows the same counter rule.
                                if (temp32Buffer >= ChargeTest_LogFrequency)
                                {
                                    GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeLevel);
                                    temp32Buffer = 0;   //clear counter
                                }
                            }

                            //change charge state to parking state
                            CurrentState = ChargeTestStates.ParkingState;

                            //save current states of charge test
                            WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                        }

                        // After this break, the loop continues in ChargingState or ParkingState.
                        break;

                    // ChargingState forces a charge up to ChargeTest_UpperChargeLevel. It fails if
                    // the level stays unchanged for longer than ChargeTest_ChargeTimeout seconds.
                    case ChargeTestStates.ChargingState:
                        DebugPrint("ChargeTest - Charge State.");
                        WriteDebugLogs("ChargeTest - Charge State.");

                        GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        ChargeLevel = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                        // The entry log entry is written before the forced charge is applied.
                        GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeLevel);

                        //Force Charging
                        if (SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedCharge) != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting Battery to Forced Charge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_CHARGE_FAILURE);
                            return (false);
                        }

                        // PreviousCapacity and LastTime mark the last level change, and the stall
                        // check measures from them.
                        UInt32 PreviousCapacity = ChargeLevel;  //Init with current charge value
                        LastTime = DateTime.Now;    //Init with current time
                        // Poll counter for log pacing, as in the discharge loops.
                        temp32Buffer = 0;           //LogCycle counter.
                        DebugPrint("Charge State: Charging Battery to UpperChargeValue.");
                        WriteDebugLogs("Charge State: Charging Battery to UpperChargeValue.");

                        //Keep Charging Battery until charge reaches UpperChargeLevel
                        while (ChargeLevel < ChargeTest_UpperChargeLevel)
                        {
                            //Force Charging. OEM AC adapters require this every 10 seconds or it ends up in Normal Mode.
                            if (SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedCharge) != enReturnCode.e_OK)
                            {
                                HandleTestError("Failed Setting Battery to Forced Charge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_CHARGE_FAILURE);
                                return (false);
                            }

                            // Called on every charge poll with the current count.
                            VisionControlFileCheck(false, CycleCount);

                            //Check for Battery Alarms
                            if (CheckBatteryAlarms(ChargeIndex, BatteryData, BatteryInfo) == false)
                            {
                                // Alarm exit, same as in the discharge loops.
                                HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                                SetBatteryChargeState(ChargeIndex, ChargeControl.Normal);
                                SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);
                                return (false);
                            }

                            // The ten-second period also sets how finely the stall timeout is
                            // measured.
                            System.Threading.Thread.Sleep(10000);	//Delay 10000ms
                            temp32Buffer++;
                            GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                            ChargeLevel = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                            
                            // Progress is updated from each new reading.
                            UpdatePercentageComplete(CurrentState, ChargeLevel, CycleCount);

                            // Log pacing follows the same counter rule as the discharge loops.
                            if (temp32Buffer >= ChargeTest_LogFrequency)
                            {
                                GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeLevel);
                                temp32Buffer = 0;
                            }

                            //Charge has not increased for ChargeTimeout value seconds. Fail the test.
                            if (ChargeLevel == PreviousCapacity)
                            {
                                // The timeout counts seconds since the level last changed in
                                // either direction, and it is a strict comparison. For example,
                                // with ChargeTest_ChargeTimeout 900, a level that stays the same
                                // for about 91 polls (910 seconds or more) fails, while any single
                                // change starts the window again.
                                if ((DateTime.Now - LastTime).TotalSeconds > ChargeTest_ChargeTimeout && ChargeLevel == PreviousCapacity) //Charge has stopped increasing
                                {
                                    HandleTestError("Battery Charge Timeout.", BatteryTestErrorCodes.ERROR_CHARGETEST_CHARGE_TIMEOUT);
                                    return (false);
                                }
                            }
                            else
                            {
                                // Any different reading, including a drop, moves the baseline and
                                // restarts the timer.
                                LastTime = DateTime.Now;
                                PreviousCapacity = ChargeLevel;
                            }
                        }

                        //change charge state to discharging state
                        CurrentState = ChargeTestStates.DischargingState;

                        //save current states of charge test
                        WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));

                        //update CycleCount
                        if (CycleCount > 0)
                        {
                            // A completed charge uses up one cycle, and the guard stops the
                            // unsigned counter from wrapping.
                            CycleCount--;
                        }

                        // The new count is stored after the new state. Both values are in the
                        // registry before the next phase starts.
                        WriteRegistryKey("HPBatteryTest", "CycleCount", CycleCount);

                        break;

                    // ParkingState releases the forced modes and ends the loop. No polling happens
                    // here.
                    case ChargeTestStates.ParkingState:
                        DebugPrint("ChargeTest - Park State.");
                        WriteDebugLogs("ChargeTest - Park State.");

                        GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        ChargeLevel = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                        // After this entry, the releases run in a fixed order: battery Normal,
                        // then an IdleState request whose result is ignored, then platform Normal,
                        // and last platform ForcedDischarge. The platform is therefore left in
                        // ForcedDischarge when the method returns true.
                        GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeLevel);

                        //Set Battery to Normal Operation
                        if (SetBatteryChargeState(ChargeIndex, ChargeControl.Normal) != enReturnCode.e_OK)
                        {
                            // A failure here returns before the platform calls, so the platform
                            // keeps whatever mode it already had.
                            HandleTestError("Failed Setting Battery to Normal Operation.", BatteryTestErrorCodes.ERROR_CHARGETEST_NORMAL_OPERATION_FAILURE);
                            return (false);
                        }

                        //redundant method to move state machine to idle state for platforms controlling CPU
                        SetBatteryChargeState(ChargeIndex, ChargeControl.IdleState);

                        //Platform Normal. AC On. For OEM Adapters.
                        if (SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal) != enReturnCode.e_OK)
                        {
                            // This call must succeed before the platform ForcedDischarge call
                            // below is attempted.
                            HandleTestError("Failed Setting AC to Normal Operation.", BatteryTestErrorCodes.ERROR_CHARGETEST_AC_NORMAL_FAILURE);
                            return (false);
                        }

                        //Platform Disable Charge. AC Off. For Non-OEM Adapters.
                        if (SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting AC to Disabled Charge Operation.", BatteryTestErrorCodes.ERROR_CHARGETEST_AC_DISABLE_FAILURE);
                            return (false);
                        }

                        // The flag ends the while loop after this break. This is the only path to
                        // the passing return.
                        CurrentStateComplete = true; //Battery has been parked
                        break;
                }
            }   //End While Loop

            // Reached only through ParkingState, after every checked call in it has succeeded.
            return (true); //Test Passed if we reach this point
        }
        /// <summary>
        /// This function gets the Battery Package supplier from the manufacturer string of the battery.
        /// </summary>
        private PACK_SUPPLIER BatteryGetPackSupplier(String Manufacturer)
        {
            // Returns PACK_SUPPLIER_MAX whenever the string fits neither format or its code
            // character has no mapping, and callers treat MAX as an unknown supplier. Every
            // result, including MAX, is written to the debug log.
            PACK_SUPPLIER PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_MAX;
            // First format: three digits, a dash, then a code character accepted by
            // isPackSupplierValid, for example "123-4". Manufacturer must be non-null; a string
            // too short for a format's checks is not that format. The && operators stop at the
            // first failing test.
            if ((Manufacturer.Length > 4) && (isdigit(Manufacturer[0])) && (isdigit(Manufacturer[1])) && (isdigit(Manufacturer[2]))
                && (Manufacturer[3] == '-') && (isPackSupplierValid(Manufacturer[4])))
            {
                // Codes '1' to '5', '7' to '9' and 'A' to 'C' are mapped. Any other code, such as
                // '6' or '0', leaves MAX. The comparisons are case-sensitive, so a lowercase
                // letter maps to nothing. For example, "123-B" takes the 'B' branch.
                if (Manufacturer[4] == '1')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_SIMPLO;
                }
                else if (Manufacturer[4] == '2')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_DYNAPACK;
                }
                else if (Manufacturer[4] == '3')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_STL;
                }
                else if (Manufacturer[4] == '4')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_LGC;
                }
                else if (Manufacturer[4] == '5')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_SAMSUNG;
                }
                else if (Manufacturer[4] == '7')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_CELXPERT;
                }
                else if (Manufacturer[4] == '8')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_PANASONIC_SANYO;
                }
                else if (Manufacturer[4] == '9')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_SONY;
                }
                else if (Manufacturer[4] == 'A')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_COSMX;
                }
                else if (Manufacturer[4] == 'B')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_ATL;
                }
                else if (Manufacturer[4] == 'C')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_SUNWODA;
                }
            }
            else if ((Manufacturer.Length > 3) && (isdigit(Manufacturer[0])) && (isdigit(Manufacturer[1])) && (Manufacturer[2] == '-')
                && (isdigit(Manufacturer[3])))
            {
                // The second format is two digits, a dash and a digit. For example, "12-5" (length
                // 4) takes the '5' branch. Letters are refused because index 3 must be a digit, so
                // "12-A" yields MAX. This format only runs when the first one does not match.
                if (Manufacturer[3] == '1')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_SIMPLO;
                }
                else if (Manufacturer[3] == '2')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_DYNAPACK;
                }
                else if (Manufacturer[3] == '3')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_STL;
                }
                else if (Manufacturer[3] == '4')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_LGC;
                }
                else if (Manufacturer[3] == '5')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_SAMSUNG;
                }
                else if (Manufacturer[3] == '7')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_CELXPERT;
                }
                else if (Manufacturer[3] == '8')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_PANASONIC_SANYO;
                }
                else if (Manufacturer[3] == '9')
                {
                    PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_SONY;
                }
            }
            else
            {
                PackSupplier = PACK_SUPPLIER.PACK_SUPPLIER_MAX;
            }

            // The supplier is logged on every call, whichever format matched.
            WriteDebugLogs("BatteryGetPackSupplier() : PackSupplier: " + PackSupplier);
            return (PackSupplier);
        }
        /// <summary>
        /// This function checks the Cell voltages to determine if it is deep discharge or low voltage.
        /// </summary>
        private void BatteryCheckDeepDischargeAndLowVoltage(BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, byte BatteryIndex)
        {
            // Only ever sets the two flags to true and never clears them, so a flag already set
            // stays set. Work starts only when both the supplier and the serial-number date are
            // found; if either lookup fails, the method returns with the flags untouched.
            // BatteryIndex must be below 3, the length of the local PackSupplier array.
            PACK_SUPPLIER[] PackSupplier = new PACK_SUPPLIER[3];
            // Filled by reference from the serial number. Only the year takes part in the checks;
            // month and day are only logged.
            UInt32 BatteryMfdYear = 0;
            UInt32 BatteryMfdMonth = 0;
            UInt32 BatteryMfdDay = 0;

            // BatteryGetPackSupplier reads Manufacturer.Length, so the manufacturer string must
            // not be null.
            PackSupplier[BatteryIndex] = BatteryGetPackSupplier(BatteryData[BatteryIndex].Manufacturer);

            if (PackSupplier[BatteryIndex] == PACK_SUPPLIER.PACK_SUPPLIER_MAX)
            {
                DebugPrint("BatteryCheckDeepDischargeAndLowVoltage: Failed getting Battery Pack Supplier.");
                WriteDebugLogs("BatteryCheckDeepDischargeAndLowVoltage(): Failed getting Battery Pack Supplier.\r\n");
                return;
            }

            // If the serial number gives no date, the method returns before any voltage band is
            // tested.
            if (!GetBatteryDateFromSerialNumber(BatteryData[BatteryIndex].SerialNumber, ref BatteryMfdYear, ref BatteryMfdMonth, ref BatteryMfdDay))
            {
                DebugPrint("BatteryCheckDeepDischargeAndLowVoltage: Failed getting Battery Manufacture Date.");
                WriteDebugLogs("BatteryCheckDeepDischargeAndLowVoltage: Failed getting Battery Manufacture Date.");
                return;
            }

            // For these three suppliers only a message is logged. No supplier band is applied, and
            // execution carries on to the general checks at the end.
            if (PackSupplier[BatteryIndex] == PACK_SUPPLIER.PACK_SUPPLIER_SONY || PackSupplier[BatteryIndex] == PACK_SUPPLIER.PACK_SUPPLIER_STL
                || PackSupplier[BatteryIndex] == PACK_SUPPLIER.PACK_SUPPLIER_CELXPERT)
            {
                WriteDebugLogs("Do not check for Deep Discharge or Low Voltage. Battery Pack Supplier Index is " + PackSupplier[BatteryIndex]);
            }
            else if (PackSupplier[BatteryIndex] == PACK_SUPPLIER.PACK_SUPPLIER_SAMSUNG || PackSupplier[BatteryIndex] == PACK_SUPPLIER.PACK_SUPPLIER_LGC)
            {
                // For these two suppliers, an older pack gets a log message only. No supplier band
                // applies in any year.
                if (BatteryMfdYear < 2018)
                {
                    WriteDebugLogs("Do not check for Deep Discharge or Low Voltage. Battery Pack Supplier is " + PackSupplier[BatteryIndex] + "Date : " +
                        BatteryMfdMonth + "/" + BatteryMfdDay + "/" + BatteryMfdYear);
                }
            }
            else if (PackSupplier[BatteryIndex] == PACK_SUPPLIER.PACK_SUPPLIER_DYNAPACK)
            {
                // Older packs from this supplier get a wider band before the general checks. A
                // reading above 0 and below 2000 sets LowVoltageDisable, and a reading from 2000
                // up to but not including 3000 sets DeepDischarge. Each of the four cells is
                // tested on its own, so one cell in a band is enough.
                if (BatteryMfdYear < 2018)
                {
                    if (BatteryInfo[BatteryIndex].CellVoltage1 > 0 && BatteryInfo[BatteryIndex].CellVoltage1 < 2000)
                    {
                        BatteryData[BatteryIndex].LowVoltageDisable = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage2 > 0 && BatteryInfo[BatteryIndex].CellVoltage2 < 2000)
                    {
                        BatteryData[BatteryIndex].LowVoltageDisable = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage3 > 0 && BatteryInfo[BatteryIndex].CellVoltage3 < 2000)
                    {
                        BatteryData[BatteryIndex].LowVoltageDisable = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage4 > 0 && BatteryInfo[BatteryIndex].CellVoltage4 < 2000)
                    {
                        BatteryData[BatteryIndex].LowVoltageDisable = true;  //cell4 fails check
                    }

                    // For example, a cell reading 2400 sets DeepDischarge here, whatever the other
                    // cells read.
                    if (BatteryInfo[BatteryIndex].CellVoltage1 >= 2000 && BatteryInfo[BatteryIndex].CellVoltage1 < 3000)
                    {
                        BatteryData[BatteryIndex].DeepDischarge = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage2 >= 2000 && BatteryInfo[BatteryIndex].CellVoltage2 < 3000)
                    {
                        BatteryData[BatteryIndex].DeepDischarge = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage3 >= 2000 && BatteryInfo[BatteryIndex].CellVoltage3 < 3000)
                    {
                        BatteryData[BatteryIndex].DeepDischarge = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage4 >= 2000 && BatteryInfo[BatteryIndex].CellVoltage4 < 3000)
                    {
                        BatteryData[BatteryIndex].DeepDischarge = true;  //cell4 fails check
                    }
                }
            }
            else if (PackSupplier[BatteryIndex] == PACK_SUPPLIER.PACK_SUPPLIER_SIMPLO)
            {
                // Same two bands as the branch above, with this supplier's own year limit in the
                // condition.
                if (BatteryMfdYear < 2015)
                {
                    if (BatteryInfo[BatteryIndex].CellVoltage1 > 0 && BatteryInfo[BatteryIndex].CellVoltage1 < 2000)
                    {
                        BatteryData[BatteryIndex].LowVoltageDisable = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage2 > 0 && BatteryInfo[BatteryIndex].CellVoltage2 < 2000)
                    {
                        BatteryData[BatteryIndex].LowVoltageDisable = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage3 > 0 && BatteryInfo[BatteryIndex].CellVoltage3 < 2000)
                    {
                        BatteryData[BatteryIndex].LowVoltageDisable = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage4 > 0 && BatteryInfo[BatteryIndex].CellVoltage4 < 2000)
                    {
                        BatteryData[BatteryIndex].LowVoltageDisable = true;  //cell4 fails check
                    }

                    // A reading of 3000 or more sets neither flag in this band.
                    if (BatteryInfo[BatteryIndex].CellVoltage1 >= 2000 && BatteryInfo[BatteryIndex].CellVoltage1 < 3000)
                    {
                        BatteryData[BatteryIndex].DeepDischarge = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage2 >= 2000 && BatteryInfo[BatteryIndex].CellVoltage2 < 3000)
                    {
                        BatteryData[BatteryIndex].DeepDischarge = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage3 >= 2000 && BatteryInfo[BatteryIndex].CellVoltage3 < 3000)
                    {
                        BatteryData[BatteryIndex].DeepDischarge = true;
                    }
                    if (BatteryInfo[BatteryIndex].CellVoltage4 >= 2000 && BatteryInfo[BatteryIndex].CellVoltage4 < 3000)
                    {
                        BatteryData[BatteryIndex].DeepDischarge = true;  //cell4 fails check
                    }
                }
            }

            // These general bands run for every battery that got past the early returns, whichever
            // supplier branch ran above. A reading above 0 and below 1500 sets LowVoltageDisable.
            // A reading of 0 sets neither flag here or above, so a cell that reports 0 is skipped.
            if (BatteryInfo[BatteryIndex].CellVoltage1 > 0 && BatteryInfo[BatteryIndex].CellVoltage1 < 1500)
            {
                BatteryData[BatteryIndex].LowVoltageDisable = true;
            }
            if (BatteryInfo[BatteryIndex].CellVoltage2 > 0 && BatteryInfo[BatteryIndex].CellVoltage2 < 1500)
            {
                BatteryData[BatteryIndex].LowVoltageDisable = true;
            }
            if (BatteryInfo[BatteryIndex].CellVoltage3 > 0 && BatteryInfo[BatteryIndex].CellVoltage3 < 1500)
            {
                BatteryData[BatteryIndex].LowVoltageDisable = true;
            }
            if (BatteryInfo[BatteryIndex].CellVoltage4 > 0 && BatteryInfo[BatteryIndex].CellVoltage4 < 1500)
            {
                BatteryData[BatteryIndex].LowVoltageDisable = true;  //cell4 fails check
            }

            // A reading from 1500 up to but not including 3000 sets DeepDischarge. For example, an
            // older pack from a banded supplier with a cell at 1800 gets LowVoltageDisable from
            // its supplier band (below 2000) and DeepDischarge here (at least 1500), so both flags
            // end up true. For any other supplier, 1800 sets only DeepDischarge.
            if (BatteryInfo[BatteryIndex].CellVoltage1 >= 1500 && BatteryInfo[BatteryIndex].CellVoltage1 < 3000)
            {
                BatteryData[BatteryIndex].DeepDischarge = true;
            }
            if (BatteryInfo[BatteryIndex].CellVoltage2 >= 1500 && BatteryInfo[BatteryIndex].CellVoltage2 < 3000)
            {
                BatteryData[BatteryIndex].DeepDischarge = true;
            }
            if (BatteryInfo[BatteryIndex].CellVoltage3 >= 1500 && BatteryInfo[BatteryIndex].CellVoltage3 < 3000)
            {
                BatteryData[BatteryIndex].DeepDischarge = true;
            }
            if (BatteryInfo[BatteryIndex].CellVoltage4 >= 1500 && BatteryInfo[BatteryIndex].CellVoltage4 < 3000)
            {
                BatteryData[BatteryIndex].DeepDischarge = true;  //cell4 fails check
            }
        }
    }
}
