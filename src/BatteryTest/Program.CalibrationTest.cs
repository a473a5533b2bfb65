/*
 * Runs a calibration cycle on one selected battery while AC power is present, by switching
 * charge-control states and polling its reported capacity. After the entry checks, the calibration
 * type for the battery's manufacturer and system ID picks the sequence. The battery first charges
 * to CalibrationTest_FullChargeValue if it is below it. Type 3 then idles for 2.5 hours, while
 * other types force a discharge; types 2 and 4 then recharge, and type 4 idles last. Each poll
 * refreshes the caller's arrays at the selected index, and exits after the states change restore
 * Normal through the labels.
 */
using System;
using System.Threading;
using System.Xml;
using System.Management;
using System.CodeDom.Compiler;

namespace BatteryTest
{
    partial class Program
    {
        /// <summary>
        /// Returns true on normal completion or when Escape is pressed, and false on any failed
        /// check or failed state change. SelectedBatteryIndex indexes all three arrays, and the
        /// arrays are updated in place. ACPowerOn is only trusted on entry; the first charge loop
        /// reads the AC status again on every poll.
        /// </summary>
        private bool BatteryCalibrationTest(byte SelectedBatteryIndex, bool ACPowerOn, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            // Every case of the type switch below replaces this value, so 20 only holds until the
            // calibration type is read.
            const uint DefaultStatusNotification = 20;
            uint CurrentBatteryCapacity = 0;
            uint PreviousBatteryCapacity = 0;
            // These flags are set only by the type switch. Type 1 leaves all three false, so it
            // gets no idle phase and no recharge after its discharge.
            bool PerformType2Calibration = false;
            bool PerformType3Calibration = false;
            bool PerformType4Calibration = false;
            // StatusNotification (N) is the width of one progress phase, and the phases stack:
            // first charge 0 to N, discharge or first idle N to 2N, recharge 2N to 3N, type 4 idle
            // 3N to 4N. So types 1 and 3 (N = 50, two phases) and type 4 (N = 25, four phases) end
            // near 100, while type 2 (N = 30, three phases) ends near 90.
            uint StatusNotification = DefaultStatusNotification;
            // Counts 10-second waits in the type 3 idle phase; type 4 uses its own loop counter
            // instead.
            uint IdleTicks = 0;
            string SystemID;

            if (ACPowerOn != true) // Must have AC Power for this test, else error.
            {
                HandleTestError("CalibrationTest requires AC Power.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_REQUIRED);
                return false;
            }
            if (ChargeControlSupported == ChargeControlSupport.NotSupported) // Charge Control required for this test, else error.
            {
                HandleTestError("Charge Control is not supported, test only available with a single battery.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_MULTICHARGE_REQUIRED);
                return false;
            }

            SystemID = GetSystemID();

            // When isPerseusCPC accepts the system ID, indexes 1 and 2 are refused before any
            // charge state is touched.
            if (isPerseusCPC(SystemID)) //Perseus CPC
            {
                if (SelectedBatteryIndex == 1 || SelectedBatteryIndex == 2) // Battery would add no support for Calibration Test.
                {
                    HandleTestError("Calibration test is not supported on current battery.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_NOT_SUPPORTED);
                    return false;
                }
            }

            //Ensure AC and Batteries are in Normal Mode.
            SetBatteryChargeState(0, ChargeControl.Normal);
            SetBatteryChargeState(1, ChargeControl.Normal);
            // A third battery slot is reset only when SystemBatterySupport is above 2.
            if (SystemBatterySupport > 2)
                SetBatteryChargeState(2, ChargeControl.Normal);
            // PLATFORM is reset as well, so every forced state applied later starts from Normal.
            SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);

            // Reads fresh data so the Present check below sees the current state.
            GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);

            // This early return skips the restore labels, which is harmless because every state
            // was just set to Normal.
            if (!BatteryData[SelectedBatteryIndex].Present) // Test Battery must be Present.
            {
                HandleTestError("Battery Specified for Calibration Test is not Present.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_INVALID_BATTERY_INDEX);
                return false;
            }

            // The type is stored in BatteryData because the discharge and recharge sections read
            // it from there again rather than from the local flags.
            BatteryData[SelectedBatteryIndex].CalibrationType = SysDiagsBatteryGetCalibrationType(BatteryData[SelectedBatteryIndex].Manufacturer, SystemID);
			switch (BatteryData[SelectedBatteryIndex].CalibrationType)
			{
				case 1:
					StatusNotification = 50;
					DebugPrint("Battery Calibration Type ： 1.");
					WriteDebugLogs("Battery Calibration Type ： 1.");
					break;
				case 2:
					PerformType2Calibration = true;
					StatusNotification = 30;
					DebugPrint("Battery Calibration Type ： 2.");
					WriteDebugLogs("Battery Calibration Type ： 2.");
					break;
				case 3:
					PerformType3Calibration = true;
					StatusNotification = 50;
					DebugPrint("Battery Calibration Type ： 3.");
					WriteDebugLogs("Battery Calibration Type ： 3.");
					break;
				case 4:
					PerformType4Calibration = true;
					StatusNotification = 25;
					DebugPrint("Battery Calibration Type ： 4.");
					WriteDebugLogs("Battery Calibration Type ： 4.");
					break;
				// Any value other than 1 to 4 follows the full type 4 sequence with N = 25.
				default:
					PerformType4Calibration = true;
					StatusNotification = 25;
					DebugPrint("Unknown Type Treated as Type 4.");
					WriteDebugLogs("Unknown Type Treated as Type 4.");
					break;
			}

			DebugPrint("Calibration: Charging Battery[" + SelectedBatteryIndex.ToString() + "] to Full.");
            WriteDebugLogs("Calibration: Charging Battery[" + SelectedBatteryIndex.ToString() + "] to Full.");
            // Data is read again after the type lookup so the starting capacity is current.
            GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
            CurrentBatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo); // Retrieve our starting point.

            // If the battery is already at or above the full value, forced charge is never applied
            // and the sequence starts with its next phase.
            if (CurrentBatteryCapacity < CalibrationTest_FullChargeValue)
            {

                if (SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.ForcedCharge) != enReturnCode.e_OK)
                {
                    HandleTestError("Failed Setting Battery to Forced Charge.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_FORCED_CHARGE_FAILURE);
                    goto ErrorExit;
                }
                // This is the baseline for stall detection: the timer below measures time since
                // the capacity last changed.
                PreviousBatteryCapacity = CurrentBatteryCapacity;
                DateTime dt = DateTime.Now;

                DebugPrint("Calibration Test: Charging Battery to UpperChargeValue.");
                WriteDebugLogs("Calibration Test: Charging Battery to UpperChargeValue.");
                // This loop has no Escape check. It ends only by reaching the full value, a
                // battery alarm, a stall timeout or loss of AC.
                while (CurrentBatteryCapacity < CalibrationTest_FullChargeValue)
                {
                    if (!CheckBatteryAlarms(SelectedBatteryIndex, BatteryData, BatteryInfo))
                    {
                        HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_BATTERY_ALARM);
                        goto ErrorExit;
                    }

                    // Sleeping before the read spaces the readings 30 seconds apart.
                    Thread.Sleep(30 * 1000);
                    uint rc;
                    object oResult;
                    // On a return code of 0, GetBatteryInfo supplies an XML string that replaces
                    // the stored document and is parsed back into BatteryData and BatteryInfo. On
                    // any other code, the code is kept in TestResult and the capacity below comes
                    // from the previous data, so the reading stays the same and counts toward the
                    // stall timeout.
                    if ((rc = GetBatteryInfo(SelectedBatteryIndex, out oResult)) == 0)
                    {
                        BatteryXmlData[SelectedBatteryIndex] = new XmlDocument();
                        BatteryXmlData[SelectedBatteryIndex].LoadXml((string)oResult);
                        ParseBatteryData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[SelectedBatteryIndex].TestResult = rc;
                    }

                    CurrentBatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);
                    // This is the first phase, 0 to N. For example, with N = 50 and capacity at
                    // half of ChargeTest_UpperChargeLevel, it logs 25.
                    int StatusPercentage = (int)((CurrentBatteryCapacity * StatusNotification) / ChargeTest_UpperChargeLevel);
                    DebugPrint("Update Percentage : " + StatusPercentage.ToString());
                    WriteDebugLogs("Update Percentage : " + StatusPercentage.ToString());

                    // The timeout fires once capacity has not changed for the timeout. The elapsed
                    // time is measured from the moment forced charge began or the reading last
                    // changed.
                    if (CurrentBatteryCapacity == PreviousBatteryCapacity)
                    {
                        TimeSpan ts = DateTime.Now - dt;
                        // The timeout is in seconds. With 30-second polls, the error fires on the
                        // first poll after CalibrationTest_ChargeTimeout seconds with no change in
                        // capacity.
                        if (ts.TotalSeconds > CalibrationTest_ChargeTimeout)
                        {
                            if (CurrentBatteryCapacity == PreviousBatteryCapacity)
                            {
                                HandleTestError("Battery Calibration Charge Timeout.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_CHARGE_TIMEOUT);
                                goto ErrorExit;
                            }
                        }
                    }
                    else
                    {
                        // Any change in capacity, up or down, moves the baseline and restarts the
                        // stall timer.
                        PreviousBatteryCapacity = CurrentBatteryCapacity;
                        dt = DateTime.Now;
                    }

                    // AC is checked on every poll. Losing it ends the test with the same error
                    // code as the entry check.
                    ACPowerOn = GetACPowerStatus();
                    if (!ACPowerOn)
                    {
                        HandleTestError("Battery Calibration No AC Adapter", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_REQUIRED);
                        goto ErrorExit;
                    }
                }
            }

            // Only type 3 takes this branch, so type 3 never goes through a forced discharge.
            if (PerformType3Calibration)
            {
                DebugPrint("Calibration: Setting Battery Idle for 2.5 Hours.");
                WriteDebugLogs("Calibration: Setting Battery Idle for 2.5 Hours.");
                GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                CurrentBatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);

                // The battery leaves ForcedCharge for Normal before IdleState is applied. A
                // failure at this step goes to ErrorExit.
                if (SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.Normal) != enReturnCode.e_OK)
                {
                    HandleTestError("Failed Setting Battery to Normal Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_NORMAL_OPERATION_FAILURE);
                    goto ErrorExit;
                }

                SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.IdleState);
                
                // BatteryIndex.PLATFORM is the AC side throughout. AC is set back to Normal before
                // ForcedDischarge is applied, the same order used at the start of the test.
                if (SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal) != enReturnCode.e_OK)
                {
                    HandleTestError("Failed Setting AC to Normal Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_NORMAL_FAILURE);
                    goto ErrorExit;
                }
                // PLATFORM is changed only after the battery is idle. Both changes are undone by
                // whichever exit label is reached.
                if (SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                {
                    HandleTestError("Failed Setting AC to Disabled Charge Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_DISABLE_FAILURE);
                    goto ErrorExit;
                }

                DebugPrint("Calibration: Start Battery Idle.");
                WriteDebugLogs("Calibration: Start Battery Idle.");
                // 900 ticks of 10 seconds is 9000 seconds, which is 2.5 hours.
                while (IdleTicks < 900) // Wait 2.5 Hours
                {
                    if (IdleTicks % 10 == 0)
                    {
                        // Progress is logged only on every tenth tick. It runs from
                        // StatusNotification up to just under 2*StatusNotification. For example,
                        // with N = 50 and IdleTicks = 450, this gives 25 + 50 = 75.
                        int StatusPercentage = (int)((IdleTicks * StatusNotification) / 900) + (int)StatusNotification;
                        DebugPrint("Update Percentage : " + StatusPercentage.ToString());
                        WriteDebugLogs("Update Percentage : " + StatusPercentage.ToString());
                    }

                    // The sleep happens only when no key is waiting. A key other than Escape is
                    // read without echo and still advances IdleTicks without the 10-second wait.
                    if (Console.KeyAvailable)
                    {
                        ConsoleKeyInfo ckey = Console.ReadKey(true);
                        if (ckey.Key == ConsoleKey.Escape)
                        {
                            // Escape shares the completion path: states are restored to Normal and
                            // the method returns true.
                            goto EscapeExit;
                        }
                    }
                    else
                    {
                        Thread.Sleep(10 * 1000);
                    }
                    IdleTicks++;
                }
            }
            else
            {
                DebugPrint("Calibration: Starting Discharge of Battery - " + SelectedBatteryIndex.ToString());
                WriteDebugLogs("Calibration: Starting Discharge of Battery - " + SelectedBatteryIndex.ToString());

                // Type 3 takes the idle branch above, so the type here is never 3 and the
                // discharge runs for every type that reaches this point.
                if (BatteryData[SelectedBatteryIndex].CalibrationType != 3)
                {
                    DebugPrint("ChargeTest - Discharge State."); 
                    WriteDebugLogs("ChargeTest - Discharge State.");

                    GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                    CurrentBatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);
                    if (SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                    {
                        HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_FORCED_DISCHARGE_FAILURE);
                        goto ErrorExit;
                    }

                    DebugPrint("Discharge State: Discharging Battery to LowerChargeLevel.");
                    WriteDebugLogs("Discharge State: Discharging Battery to LowerChargeLevel.");
                    // If capacity is already at or below CalibrationTest_LowerChargeLevel, no poll
                    // happens and the battery goes straight to ForcedCharge. This loop has no
                    // stall timeout and no AC check.
                    while (CurrentBatteryCapacity > CalibrationTest_LowerChargeLevel)
                    {
                        if (!CheckBatteryAlarms(SelectedBatteryIndex, BatteryData, BatteryInfo))
                        {
                            HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_BATTERY_ALARM);
                            goto ErrorExit;
                        }
                        if (Console.KeyAvailable)
                        {
                            ConsoleKeyInfo ckey = Console.ReadKey(true);
                            if (ckey.Key == ConsoleKey.Escape)
                            {
                                goto EscapeExit;
                            }
                        }
                        else
                        {
                            Thread.Sleep(30 * 1000);
                        }

                        uint rc;
                        object oResult;
                        if ((rc = GetBatteryInfo(SelectedBatteryIndex, out oResult)) == 0)
                        {
                            BatteryXmlData[SelectedBatteryIndex] = new XmlDocument();
                            BatteryXmlData[SelectedBatteryIndex].LoadXml((string)oResult);
                            ParseBatteryData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        }
                        else
                        {
                            BatteryData[SelectedBatteryIndex].TestResult = rc;
                        }

                        CurrentBatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);
                        // This is the second phase, N to 2N, computed with unsigned arithmetic.
                        // For example, N = 25 and capacity 40 gives 25 + (60 × 25) / 100 = 25 + 15
                        // = 40.
                        int StatusPercentage = (int)(StatusNotification + ((100 - CurrentBatteryCapacity) * StatusNotification) / 100);
                        DebugPrint("Update Percentage : " + StatusPercentage.ToString());
                        WriteDebugLogs("Update Percentage : " + StatusPercentage.ToString());
                    }

                    // The battery is switched to charging as soon as the discharge ends. For type
                    // 1, it stays in ForcedCharge until the exit label sets it back to Normal.
                    if (SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.ForcedCharge) != enReturnCode.e_OK)
                    {
                        HandleTestError("Failed Setting Battery to Charge.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_FORCED_CHARGE_FAILURE);
                        goto ErrorExit;
                    }
                }

                // Type 2, type 4 and unknown types enter here. For all of them, the type check
                // just below also holds.
                if (PerformType2Calibration || PerformType4Calibration)
                {
                    if (!(BatteryData[SelectedBatteryIndex].CalibrationType == 1 || BatteryData[SelectedBatteryIndex].CalibrationType == 3))
                    {
                        DebugPrint("Calibration: Waiting for Charge to complete"); 
                        WriteDebugLogs("Calibration: Waiting for Charge to complete");

                        GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        CurrentBatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);

                        if (SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.ForcedCharge) != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting Battery to Forced Charge.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_FORCED_CHARGE_FAILURE);
                            goto ErrorExit;
                        }
                        // A new stall baseline and timer are set for this recharge.
                        PreviousBatteryCapacity = CurrentBatteryCapacity;
                        DateTime dt = DateTime.Now;

                        DebugPrint("Calibration Test: Charging Battery to UpperChargeValue.");
                        WriteDebugLogs("Calibration Test: Charging Battery to UpperChargeValue.");
                        // Unlike the first charge loop, this loop honours Escape, but it does not
                        // check AC again.
                        while (CurrentBatteryCapacity < CalibrationTest_FullChargeValue)
                        {
                            if (!CheckBatteryAlarms(SelectedBatteryIndex, BatteryData, BatteryInfo))
                            {
                                HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_BATTERY_ALARM);
                                goto ErrorExit;
                            }
                            if (Console.KeyAvailable)
                            {
                                ConsoleKeyInfo ckey = Console.ReadKey(true);
                                if (ckey.Key == ConsoleKey.Escape)
                                {
                                    goto EscapeExit;
                                }
                            }
                            else
                            {
                                Thread.Sleep(30 * 1000);
                            }

                            uint rc;
                            object oResult;
                            if ((rc = GetBatteryInfo(SelectedBatteryIndex, out oResult)) == 0)
                            {
                                BatteryXmlData[SelectedBatteryIndex] = new XmlDocument();
                                BatteryXmlData[SelectedBatteryIndex].LoadXml((string)oResult);
                                ParseBatteryData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                            }
                            else
                            {
                                BatteryData[SelectedBatteryIndex].TestResult = rc;
                            }

                            CurrentBatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);
                            // This is the third phase, 2N to 3N. For example, N = 30 and capacity
                            // at half of CalibrationTest_FullChargeValue gives 60 + 15 = 75.
                            int StatusPercentage = (int)(StatusNotification * 2 + (CurrentBatteryCapacity * StatusNotification) / CalibrationTest_FullChargeValue);
                            DebugPrint("Update Percentage : " + StatusPercentage.ToString());
                            WriteDebugLogs("Update Percentage : " + StatusPercentage.ToString());
                            
                            // This uses the same rule as the first charge loop: the timeout
                            // applies once capacity has not changed for the timeout.
                            if (CurrentBatteryCapacity == PreviousBatteryCapacity)
                            {
                                TimeSpan ts = DateTime.Now - dt;
                                if (ts.TotalSeconds > CalibrationTest_ChargeTimeout)
                                {
                                    if (CurrentBatteryCapacity == PreviousBatteryCapacity)
                                    {
                                        HandleTestError("Battery Charge Timeout.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_CHARGE_TIMEOUT);
                                        goto ErrorExit;
                                    }
                                }
                            }
                            else
                            {
                                PreviousBatteryCapacity = CurrentBatteryCapacity;
                                dt = DateTime.Now;
                            }
                        }
                    }
                    DebugPrint("Calibration: Battery Charge Completed.");
                    WriteDebugLogs("Calibration: Battery Charge Completed.");

                    // The final idle uses the same state order as the type 3 idle: battery to
                    // Normal, then IdleState, then PLATFORM to Normal, then ForcedDischarge.
                    if (PerformType4Calibration)
                    {
                        DebugPrint("Calibration: Setting Battery Idle for 2.5 Hours.");
                        WriteDebugLogs("Calibration: Setting Battery Idle for 2.5 Hours.");
                        GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        CurrentBatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);

                        if (SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.Normal) != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting Battery to Normal Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_NORMAL_OPERATION_FAILURE);
                            goto ErrorExit;
                        }

                        SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.IdleState);
                        if (SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal) != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting AC to Normal Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_NORMAL_FAILURE);
                            goto ErrorExit;
                        }
                        if (SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.ForcedDischarge) != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting AC to Disabled Charge Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_DISABLE_FAILURE);
                            goto ErrorExit;
                        }

                        // Unlike the type 3 idle, this loop logs progress on every tick, not every
                        // tenth. A key other than Escape also skips that tick's sleep here.
                        for (uint i = 0; i < 900; i++) // Wait 2.5 Hours
                        {
                            if (Console.KeyAvailable)
                            {
                                ConsoleKeyInfo ckey = Console.ReadKey(true);
                                if (ckey.Key == ConsoleKey.Escape)
                                {
                                    goto EscapeExit;
                                }
                            }
                            else
                            {
                                Thread.Sleep(10 * 1000);
                            }
                            // This is the fourth phase, 3N to 4N, using integer division. For
                            // example, N = 25 and i = 450 gives 75 + 11250 / 900 = 75 + 12 = 87.
                            int StatusPercentage = (int)(StatusNotification * 3 + (i * StatusNotification) / 900);
                            DebugPrint("Update Percentage : " + StatusPercentage.ToString());
                            WriteDebugLogs("Update Percentage : " + StatusPercentage.ToString());
                        }
                    }
                }
            }
            
            // Normal completion falls through into EscapeExit, so finishing and pressing Escape
            // restore the same states and both return true.
            DebugPrint("Calibration: Battery" + SelectedBatteryIndex.ToString() + "Calibration Completed");
            WriteDebugLogs("Calibration: Battery" + SelectedBatteryIndex.ToString() + "Calibration Completed");
        // Normal Completion
        EscapeExit:
        SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.Normal);
        // Only the selected battery and PLATFORM are restored, because the other battery slots
        // stay Normal from the start of the test.
        SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);
            return true;
        // Every goto after a HandleTestError call lands here. The same two states are restored,
        // then the method logs the failure and returns false.
        ErrorExit:
        SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.Normal);
        SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);
            DebugPrint("Calibration Test Failed.");
            WriteDebugLogs("Calibration Test Failed.");
            return false;
        }
    }
}
