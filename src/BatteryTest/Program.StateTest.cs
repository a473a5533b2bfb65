/*
 * Runs the state part of a battery test, checking each battery slot, retrying failures, logging
 * the outcome and judging pass or fail, along with cleanup and helper checks. BatteryStateTest
 * first reads platform settings (SMBIOS family, battery care, health manager, low-temperature
 * flags, adaptive extender) and uses them to decide which batteries may take a charge test. It
 * then runs up to four passes over every slot, writing results into the caller's BatteryData
 * array. GenerateXmlLogFile is called on every path that reaches the judgment. The WMI helpers
 * read BIOS settings by name and turn their text into flags or a percentage.
 */
namespace BatteryTest
{
    using System;
    using System.Management;
    using System.Xml;
    using System.Windows.Forms;
    using IXVEVO.DeviceFramework;
    using System.Linq;

    partial class Program
    {
        #region BatteryStateTest
        /// <summary>
        /// Judges the state of every battery slot and returns false only when battery 0, 1 or 2
        /// ends with one of the failure codes listed at the end. It reads the platform settings,
        /// then either marks all slots 0xFF (counterfeit or recall) or resets charge controls and
        /// runs a retry loop of up to four passes. A slot is tested again only while its TestResult
        /// has any bit set in 0xF0. Results are written into BatteryData, and the XML log is always
        /// written before judging. Batteries 1 and 2 are skipped on systems for which isPerseusCPC
        /// is true.
        /// </summary>
        private bool BatteryStateTest(ushort BatteryCount, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, bool ACPowerOn, bool ACadapterOK, bool[] BatteryLowTemp, bool[] HPBatteryCounterfeit, IXVEVO.BRCU.SystemInfo sysInfoForBattRecall)
        {
            // Pass budget for the do/while loop below: it is decremented once per pass, so at most
            // four passes run.
            uint retry = 4;
            byte j;
            DateTime timestarted = DateTime.Now;
            DateTime timeended;
            // -1 means no battery care value was read. GetBatteryCareFunction sets 100, 80 or 50,
            // or leaves -1 when the setting is absent or not recognised, and later branches test
            // for -1 to treat the feature as unsupported.
            int BatteryCare = -1;
            // The later log branch compares against this exact text, so it also means not
            // supported there. It is replaced only by SetAdaptiveBatteryExtenderString for the
            // families listed below.
            String AdaptiveBatteryExtender = "Not Supported";
            // Stays BAT_UNKNOWN unless the family is HP_FAMILY_BUSINESS_NB and
            // GetBatteryHealthManager sets it. Both the charge-test skip and the health log lines
            // depend on it not being BAT_UNKNOWN.
            BAT_HEALTH_MAN_OPTIONS BattHealthOption = BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN;
            HP_SMBIOS_FAMILY HpSmbiosFamily;
            // Set when any battery's charge test is dropped because of the battery care limit.
            // Each battery's log block then prints the swelling prevention line.
            bool showBatteryCareMsg = false;
            // Same as showBatteryCareMsg, but for the health manager limit on
            // HP_FAMILY_BUSINESS_NB systems.
            bool showBatteryHealthMsg = false;

            // initialize states
            String systemID;
            // The ID is passed to isPerseusCPC many times below, and to the calibration lookup, so
            // it is read once here.
            systemID = GetSystemID();
            //call BIOS to Get battery Care function

            HpSmbiosFamily = SmbiosGetHpFamilyID();
            // Only the business family also reads the health manager option. For families other
            // than business, consumer or a CPC ID, BatteryCare stays -1 and the caller's
            // BatteryLowTemp array is left as it was.
            if (HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB)
            {
                // The result is not checked. A failed read leaves BattHealthOption at BAT_UNKNOWN,
                // which turns the health manager logic off.
                GetBatteryHealthManager(ref BattHealthOption);
                // get battery health care setting (CC/DT/Conv ONLY)
                GetBatteryCareFunction(ref BatteryCare);
                // get battery low temp feature
                GetBatteryLowTemp(BatteryLowTemp);
            }
            else if (HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB || isPerseusCPC(systemID))
            {
                // As in the business branch, the return value is ignored, and BatteryCare stays -1
                // when the read fails.
                GetBatteryCareFunction(ref BatteryCare);
                // get battery low temp feature
                GetBatteryLowTemp(BatteryLowTemp);
            }
            // The mobile thin client family is added here, so those systems get the extender
            // string without the care or low-temperature reads.
            if ((HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB) || (isPerseusCPC(systemID)) || (HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB) || (HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_MOBILE_THINCLIENT))
            {
                // The string is copied into every slot now, so the log carries it even when the
                // counterfeit or recall path stops the tests.
                SetAdaptiveBatteryExtenderString(ref AdaptiveBatteryExtender);
                // SystemBatterySupport sets how many slots are handled throughout. BatteryCount is
                // only passed on to the test logic and the logger.
                for (j = 0; j < SystemBatterySupport; j++)
                {
                    BatteryData[j].AdaptiveBatteryExtender = AdaptiveBatteryExtender;
                }
            }

            // if counterfeit battery => ignore test
            for (j = 0; j < SystemBatterySupport; j++)
            {
                // One counterfeit flag is enough to mark every slot 0xFF and skip the recall
                // check, the charge-control reset and all tests.
                if (HPBatteryCounterfeit[j])
                {
                    // This reuses j. The goto leaves the outer loop right after, so the outer loop
                    // never resumes with the changed index.
                    for (j = 0; j < SystemBatterySupport; j++)
                    {
                        // 0xFF is not in any of the failure case lists at the end. A
                        // counterfeit-only run therefore returns true after logging.
                        BatteryData[j].TestResult = 0xFF;
                        BatteryData[j].BatteryIndividualLogicStateResult = 0xFF;
                        BatteryData[j].BatteryIndividualChargeStateResult = 0xFF;
                    }
                    // timeended must be assigned on every path that reaches WriteLog, because
                    // GenerateXmlLogFile reads it and C# requires definite assignment.
                    timeended = DateTime.Now;
                    // Jumps past the recall branch and the whole test block straight to the log
                    // write and the final judgment.
                    goto WriteLog;
                }
            }

            // get recall status directly
            if (sysInfoForBattRecall.PrimaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recall || sysInfoForBattRecall.PrimaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recalled ||
                sysInfoForBattRecall.SecondaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recall || sysInfoForBattRecall.SecondaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recalled)
            {
                // A Recall or Recalled state on either the primary or the secondary battery marks
                // every slot, not just the recalled one, and no tests run.
                for (j = 0; j < SystemBatterySupport; j++)
                {
                    // These values make the final switches pass, as in the counterfeit case, so
                    // the recall state shows up only in the XML log.
                    BatteryData[j].TestResult = 0xFF;
                    BatteryData[j].BatteryIndividualLogicStateResult = 0xFF;
                    BatteryData[j].BatteryIndividualChargeStateResult = 0xFF;
                }
                // Needed for the same definite assignment reason as the counterfeit path, before
                // falling through to WriteLog.
                timeended = DateTime.Now;
            }
            else
            {
                // set battery charge controls back to normal on all batteries
                SetBatteryChargeState(0, ChargeControl.Normal);
                // Slots 0 and 1 are always reset, and slot 2 only when more than two batteries are
                // supported. The PLATFORM index is reset after them.
                SetBatteryChargeState(1, ChargeControl.Normal);
                // For example, with SystemBatterySupport = 2 only indexes 0, 1 and PLATFORM get
                // ChargeControl.Normal.
                if (SystemBatterySupport > 2)
                {
                    SetBatteryChargeState(2, ChargeControl.Normal);
                }
                // The AC side is reset along with the numbered batteries, in the same way as in
                // cleanup.
                SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);

                // Set to true within a pass when any tested battery is missing or still has a
                // nonzero high nibble. The loop stops when a pass sets no retest or when retry
                // reaches zero.
                bool retest;
                do
                {
                    // Reset at the start of each pass, so only failures from the current pass lead
                    // to another pass.
                    retest = false;
                    // Called once per pass, before the batteries are visited.
                    VisionControlFileCheck(false, 1);
                    // Each pass visits every supported slot. Slots that already passed are skipped
                    // by the check below, so later passes only redo failing or missing batteries.
                    for (j = 0; j < SystemBatterySupport; j++)
                    {
                        // On these systems slots 1 and 2 are skipped before any test. They never
                        // set retest and keep whatever TestResult they came in with.
                        if (isPerseusCPC(systemID))
                        {
                            if (j == 1 || j == 2)
                            {
                                // Written both to the debug monitor and to the text log, as the
                                // other messages in this method are.
                                DebugPrint("State test is not supported on Battery Index: " + j);
                                WriteDebugLogs("State test is not supported on Battery Index: " + j);
                                continue;
                            }
                        }
                        // Execute Test if it didn't already pass.
                        if (((BatteryData[j].TestResult & 0xF0) != 0) && (BatteryData[j].TestResult != (uint)BatteryTestErrorCodes.ERROR_CHARGE_TEST_LIMIT_EXCEED))
                        {
                            // Failed is turned into Supported before each battery is read. As a
                            // result, BatteryCharge below becomes true for that battery.
                            if (ChargeControlSupported == ChargeControlSupport.Failed)
                            {
                                ChargeControlSupported = ChargeControlSupport.Supported;      // Setting it to charge control supported, so that battery testing would consider battery to be charging.
                            }                                                                 // This will cause test to either pass or fail, but at least it will allow user to recover from SMRT mode.
                            // Fills this slot's BatteryData and BatteryInfo entries. Every value
                            // read below, including Present, comes from this call.
                            GetBatteryTestData(j, BatteryXmlData, BatteryData, BatteryInfo);
                            // Copied again after the data for this slot is gathered, so each
                            // tested slot carries the value read at the start of the method.
                            BatteryData[j].AdaptiveBatteryExtender = AdaptiveBatteryExtender;
                            // A missing battery gets no test in this pass and forces another pass,
                            // up to the retry budget.
                            if (BatteryData[j].Present)
                            {
                                // Get warranty length in days
                                BatteryData[j].WarrantyLength = SysDiagsBatteryGetWarrantyLength(BatteryData[j].Manufacturer);
                                // Get calibration type
                                BatteryData[j].CalibrationType = SysDiagsBatteryGetCalibrationType(BatteryData[j].Manufacturer, systemID);
                                // Get Design Cycle Count
                                BatteryData[j].DesignCycleCount = SysDiagsBatteryGetDesignCycleCount(BatteryData[j].Manufacturer);

                                // Conv/CC/DT
                                BatteryData[j].TempAlarm = ((BatteryInfo[j].StatusWord & BATT_STATUS_OVER_TEMP_ALARM) == BATT_STATUS_OVER_TEMP_ALARM);

                                // Starts as true and is cleared only by the temperature check
                                // below.
                                BatteryData[j].ChargeTempOk = true;
                                // Charging temperature counts as not OK when the reading is above
                                // 45 or when status bit 0x1000 (TempAlarm) is set.
                                if ((BatteryInfo[j].Temperature > 45) || (BatteryData[j].TempAlarm))
                                {
                                    BatteryData[j].ChargeTempOk = false;
                                }

                                //Check Charge Control. If positive allow battery charging else do not charge battery.
                                BatteryData[j].BatteryCharge = false;
                                // Charging is assumed when charge control is Supported, or when
                                // support is Unknown and a positive Current is read. For example,
                                // Unknown with Current = 0 leaves BatteryCharge false.
                                if ((ChargeControlSupported == ChargeControlSupport.Supported) || (ChargeControlSupported == ChargeControlSupport.Unknown && BatteryInfo[j].Current > 0))
                                {
                                    BatteryData[j].BatteryCharge = true;
                                }

                                // Check for fullChargeStatus
                                BatteryData[j].FullChargeStatus = false;
                                // Status bit 0x20 sets FullChargeStatus. This flag is separate
                                // from FullCharge, which is computed from capacity below.
                                if ((BatteryInfo[j].StatusWord & 0x20) == 0x20)
                                {
                                    BatteryData[j].FullChargeStatus = true;
                                }

                                // This is full-charge capacity as a percentage of design capacity,
                                // capped at 100. For example, 4200 full and 4000 design gives 105,
                                // which is stored as 100.
                                BatteryData[j].ChargeCapacity = (UInt16)((BatteryInfo[j].FullChargeCapacity * 100) / BatteryInfo[j].DesignCapacity);
                                if (BatteryData[j].ChargeCapacity > 100)
                                {
                                    BatteryData[j].ChargeCapacity = 100;
                                }

                                // Check for Fully Charged status.
                                BatteryData[j].FullCharge = false;
                                // FullCharge is true only when remaining capacity is above 99
                                // percent of full charge capacity. For example, 3980 of 4000 gives
                                // 99 and leaves it false.
                                if (((BatteryData[j].RemainingCapacity * 100) / BatteryInfo[j].FullChargeCapacity) > 99)
                                {
                                    BatteryData[j].FullCharge = true;
                                }

                                // Check for DeepDischarge. Those tests are irrelevant for mail box batteries
                                BatteryData[j].DeepDischarge = false;
                                // Both flags are cleared first, so only
                                // BatteryCheckDeepDischargeAndLowVoltage can set them for this
                                // pass.
                                BatteryData[j].LowVoltageDisable = false;

                                // Conv/CC/DT
                                BatteryCheckDeepDischargeAndLowVoltage(BatteryData, BatteryInfo, j);

                                // Execute charge test needed or not
                                BatteryData[j].ChargeTest = false;
                                // Every condition must hold before a charge test is planned. The
                                // capacity limit is below 90 percent: 3000 remaining of 4000 gives
                                // 75 and qualifies, while 3600 gives 90 and does not.
                                if (ACPowerOn && BatteryData[j].BatteryCharge && BatteryData[j].ChargeTempOk && !BatteryData[j].FullChargeStatus &&
                                /* adjusted to the BIOS change (0x89) */
                                (BatteryData[j].RemainingCapacity * 100) / BatteryInfo[j].FullChargeCapacity < 90 &&
                                    ACadapterOK && !BatteryData[j].DeepDischarge && !BatteryData[j].LowVoltageDisable)
                                {
                                    // This is set first and may be cleared again by the care,
                                    // health manager or CPC rules that follow.
                                    BatteryData[j].ChargeTest = true;
                                    // battery health manager feature verification
                                    if ((HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB) ||
                                        (HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB) ||
                                        isPerseusCPC(systemID))
                                    {
                                        // The care limits apply only when BatteryCare is 50 or 80.
                                        // A value of 100 never clears the charge test here.
                                        if (BatteryCare != -1)  //is supported
                                        {
                                            if (BatteryCare == 50)
                                            {
                                                // Zero current at or above 46 percent is taken as
                                                // the care limit holding the charge, not as a fault.
                                                // For example, 1900 of 4000 gives 47 and drops the
                                                // charge test.
                                                if ((BatteryInfo[j].Current == 0) &&
                                                    (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity >= 46))
                                                {
                                                    BatteryData[j].ChargeTest = false;
                                                    showBatteryCareMsg = true;
                                                    WriteDebugLogs("Will not check battery charging because the Current is 0 and battery is greater than or equal to the 46%~50% range. Battery Care Function is enabled to 50%.");
                                                    BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE;
                                                }
                                            }
                                            else if (BatteryCare == 80)
                                            {
                                                // Same rule with a 76 percent threshold. For
                                                // example, 3100 of 4000 gives 77 with zero current
                                                // and drops the test.
                                                if ((BatteryInfo[j].Current == 0) &&
                                                    (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity >= 76))
                                                {
                                                    BatteryData[j].ChargeTest = false;
                                                    showBatteryCareMsg = true;
                                                    WriteDebugLogs("Will not check battery charging because the Current is 0 and battery is greater than or equal to the 76%~80% range. Battery Care Function is enabled to 80%.");
                                                    BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE;
                                                }
                                            }
                                        }
                                    }
                                    // Both health manager options use the same 75 percent
                                    // threshold and differ only in their log text. Other option
                                    // values leave the charge test as it is.
                                    if ((HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB) &&
                                        (BattHealthOption != BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN))
                                    {
                                        if (BattHealthOption == BAT_HEALTH_MAN_OPTIONS.BAT_HP_MAN) /* Let IXVEVO Manage My Battery Charging */
                                        {
                                            if ((BatteryInfo[j].Current == 0) &&
                                                (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity >= 75))
                                            {
                                                BatteryData[j].ChargeTest = false;
                                                showBatteryHealthMsg = true;
                                                WriteDebugLogs("Will not check battery charging because the Current is 0 and battery is greater than or equal to the 75%~80% range. Battery Health Management is enabled to \"Let IXVEVO manage my battery charging\".");
                                                BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE;
                                            }
                                        }
                                        else if (BattHealthOption == BAT_HEALTH_MAN_OPTIONS.BAT_MAX_HEALTH) /* Maximize My Battery Health */
                                        {
                                            if ((BatteryInfo[j].Current == 0) &&
                                                (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity >= 75))
                                            {
                                                BatteryData[j].ChargeTest = false;
                                                showBatteryHealthMsg = true;
                                                WriteDebugLogs("Will not check battery charging because the Current is 0 and battery is greater than or equal to the 75%~80% range. Battery Health Management is enabled to \"Maximize my battery health\".");
                                                BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE;
                                            }
                                        }
                                    }
                                    // Since we cannot test battery 1/2 individually,
                                    // do not test battery 1/2 in a CPC at all until proper messages are defined.
                                    if (isPerseusCPC(systemID))
                                    {
                                        // On CPC systems this only matters if slots 1 or 2 reach
                                        // this point. The loop head normally skips them before any
                                        // data is read.
                                        if (j == 1 || j == 2)
                                        {
                                            BatteryData[j].ChargeTest = false;
                                        }
                                    }
                                }
                                else
                                {
                                    // Only the first failing condition, in the same order as the
                                    // if above, sets the help message. For example, with AC off
                                    // and a deep discharge, only the AC power message is stored.
                                    if (!ACPowerOn)
                                    {
                                        WriteDebugLogs("Will not check battery charging since AC Power is not ON");
                                        BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_AC_POWER_ON;
                                    }
                                    else if (!BatteryData[j].BatteryCharge)
                                    {
                                        WriteDebugLogs("Will not check battery charging since the BatteryCharge variable is FALSE");
                                        BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_BATTERY_CHARGE;
                                    }
                                    else if (!BatteryData[j].ChargeTempOk)
                                    {
                                        WriteDebugLogs("Will not check battery charging since the TempCharge variable is FALSE");
                                        BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_CHARGE_TEMP;
                                    }
                                    else if (BatteryData[j].FullChargeStatus)
                                    {
                                        WriteDebugLogs("Will not check battery charging since the FullChargeStatus variable is TRUE");
                                        BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_FULL_CHARGE_STATUS;
                                    }
                                    else if (((BatteryData[j].RemainingCapacity * 100) / BatteryInfo[j].FullChargeCapacity) >= 90)
                                    {
                                        WriteDebugLogs("Will not check battery charging since the remaining capacity is bigger than 90%");
                                        BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_CLOSE_FULL_CHARGE;
                                    }
                                    else if (!ACadapterOK)
                                    {
                                        WriteDebugLogs("Will not check battery charging since AC Adapter is not OK");
                                        BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_ADAPTER_OK;
                                    }
                                    else if (BatteryData[j].DeepDischarge)
                                    {
                                        WriteDebugLogs("Will not check battery charging since the DeepDischarge variable is TRUE");
                                        BatteryData[j].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_DEEP_DISHARGE;
                                    }
                                    else if (BatteryData[j].LowVoltageDisable)
                                    {
                                        // No BattMsgToDisplay is set in this case, so the slot
                                        // keeps whatever message it already held when
                                        // LogChargeTestDisabledStringMessages reads it.
                                        WriteDebugLogs("Will not check battery charging since the LowVoltageDisable variable is TRUE");
                                    }
                                }

                                // With a charge test planned but charge control still Failed at
                                // this point, the error code is stored and neither test function
                                // runs.
                                if (BatteryData[j].ChargeTest == true && ChargeControlSupported == ChargeControlSupport.Failed)
                                {
                                    BatteryData[j].TestResult = (uint)BatteryTestErrorCodes.ERROR_CHARGE_CONTROL_FAILED;
                                }

                                // Execute state test if appropriate
                                else if (BatteryData[j].ChargeTest)
                                {
                                    // Conv/CC/DT     
                                    WriteDebugLogs("Battery" + j + ": Executing Battery Logical State Test.");
                                    // The logic-state run passes false in place of ChargeTest, so
                                    // it is judged as if no charge test were allowed. The full run
                                    // below passes the real flag.
                                    BatteryData[j].BatteryIndividualLogicStateResult = HpBatteryFunctionalTestLogic(BatteryInfo[j],
                                            ACPowerOn,
                                            BatteryData[j].ChargeCapacity,
                                            false,
                                            BatteryData[j].BatteryCharge,
                                            BatteryData[j].ChargeTempOk,
                                            BatteryData[j].DeepDischarge,
                                            BatteryData[j].FullCharge,
                                            BatteryData[j].LowVoltageDisable,
                                            BatteryLowTemp[j],
                                            BatteryCount);

                                    // Conv/CC/DT
                                    WriteDebugLogs("Battery" + j + ": Executing Battery Charge State Test.");
                                    // Its result goes only into the charge-state field. It is not
                                    // merged into TestResult, which comes from the full run after
                                    // it.
                                    BatteryData[j].BatteryIndividualChargeStateResult = HpBatteryChargeTestLogic(BatteryInfo[j],
                                            ACPowerOn,
                                            BatteryData[j].ChargeCapacity,
                                            BatteryData[j].ChargeTest,
                                            BatteryData[j].BatteryCharge,
                                            BatteryData[j].ChargeTempOk,
                                            BatteryData[j].DeepDischarge,
                                            BatteryData[j].FullCharge,
                                            BatteryCount);

                                    WriteDebugLogs("Battery" + j + ": Executing Battery Full Test.");
                                    // TestResult, the value used for the retry decision and the
                                    // final judgment, comes from this third call.
                                    BatteryData[j].TestResult = HpBatteryFunctionalTestLogic(BatteryInfo[j],
                                            ACPowerOn,
                                            BatteryData[j].ChargeCapacity,
                                            BatteryData[j].ChargeTest,
                                            BatteryData[j].BatteryCharge,
                                            BatteryData[j].ChargeTempOk,
                                            BatteryData[j].DeepDischarge,
                                            BatteryData[j].FullCharge,
                                            BatteryData[j].LowVoltageDisable,
                                            BatteryLowTemp[j],
                                            BatteryCount);

                                }
                                else
                                {
                                    WriteDebugLogs("Battery" + j + ": Charge not detected, Executing Battery Full Test");
                                    // Without a charge test only the full test runs. Its result
                                    // doubles as the logic-state result.
                                    BatteryData[j].TestResult = HpBatteryFunctionalTestLogic(BatteryInfo[j],
                                            ACPowerOn,
                                            BatteryData[j].ChargeCapacity,
                                            BatteryData[j].ChargeTest,
                                            BatteryData[j].BatteryCharge,
                                            BatteryData[j].ChargeTempOk,
                                            BatteryData[j].DeepDischarge,
                                            BatteryData[j].FullCharge,
                                            BatteryData[j].LowVoltageDisable,
                                            BatteryLowTemp[j],
                                            BatteryCount);

                                    BatteryData[j].BatteryIndividualLogicStateResult = BatteryData[j].TestResult;
                                    // 0xFF marks the charge-state result as not run for this
                                    // battery.
                                    BatteryData[j].BatteryIndividualChargeStateResult = 0xFF;
                                }

                                // Any bit in 0xF0 counts as not passed. For example, 0x31 & 0xF0 =
                                // 0x30 asks for another pass, while 0x05 does not.
                                if ((BatteryData[j].TestResult & 0xF0) != 0)
                                {
                                    DebugPrint("Battery Test " + j + " Returned 0x" + Convert.ToString(BatteryData[j].TestResult, 16).ToUpper() + "(Logic State 0x" +
                                        Convert.ToString(BatteryData[j].BatteryIndividualLogicStateResult, 16).ToUpper() +
                                        ", Charge State 0x" + Convert.ToString(BatteryData[j].BatteryIndividualChargeStateResult, 16).ToUpper() + "). -- Retrying");
                                    WriteDebugLogs("Battery Test " + j + " Returned 0x" + Convert.ToString(BatteryData[j].TestResult, 16).ToUpper() + "(Logic State 0x" +
                                        Convert.ToString(BatteryData[j].BatteryIndividualLogicStateResult, 16).ToUpper() +
                                        ", Charge State 0x" + Convert.ToString(BatteryData[j].BatteryIndividualChargeStateResult, 16).ToUpper() + "). -- Retrying");
                                    // The retry counter at the end of the pass caps the total at
                                    // four passes.
                                    retest = true;  //Repeat test in case of failure (only 4 times max.)
                                }
                            }
                            else
                            {
                                // A missing battery is retried in every remaining pass. If it
                                // stays missing, the loop ends only when retry reaches zero.
                                retest = true;  // Battery was not present, retest.
                            }
                        }
                    }
                    // The counter is decremented once per pass, not once per battery. Four
                    // batteries failing in one pass use up only one retry.
                    retry--;
                } while (retest && retry > 0);
                timeended = DateTime.Now;

                // Logs the last result of every slot, including slots that passed in earlier
                // passes. The charge-level lines below divide RemainingCapacity by
                // FullChargeCapacity, as the test did.
                for (j = 0; j < SystemBatterySupport; j++)     // print test result to debug monitor and txt file for SMRT battery on mobile notebook platforms.
                {
                    //skip test result of primary battery and secondary battery on perseus CPC system.
                    if ((isPerseusCPC(systemID) && (j == 1 || j == 2)) == true)
                    {
                        // Skipped slots were never tested on these systems, so nothing is printed
                        // for them.
                        continue;
                    }

                    DebugPrint("Battery Test " + j + " Returned 0x" + Convert.ToString(BatteryData[j].TestResult, 16).ToUpper() + "(Logic State 0x" +
                            Convert.ToString(BatteryData[j].BatteryIndividualLogicStateResult, 16).ToUpper()
                            + ", Charge State 0x" +
                            Convert.ToString(BatteryData[j].BatteryIndividualChargeStateResult, 16).ToUpper()
                            + ").");
                    WriteDebugLogs("Battery Test " + j + " Returned 0x" + Convert.ToString(BatteryData[j].TestResult, 16).ToUpper() + "(Logic State 0x" +
                            Convert.ToString(BatteryData[j].BatteryIndividualLogicStateResult, 16).ToUpper()
                            + ", Charge State 0x" +
                            Convert.ToString(BatteryData[j].BatteryIndividualChargeStateResult, 16).ToUpper()
                            + ").");

                    // Slots that ended with ERROR_CHARGE_TEST_LIMIT_EXCEED get only the result
                    // line, with no care, health or disabled-charge messages.
                    if (BatteryData[j].TestResult != (uint)BatteryTestErrorCodes.ERROR_CHARGE_TEST_LIMIT_EXCEED)
                    {
                        // battery health man. print
                        if (HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB)
                        {
                            // BAT_UNKNOWN means the option was not read. In that case the not
                            // detected line below is written instead.
                            if (BattHealthOption != BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN)
                            {
                                if (BattHealthOption == BAT_HEALTH_MAN_OPTIONS.BAT_HP_MAN) /* Let IXVEVO Manage My Battery Charging */
                                {
                                    WriteDebugLogs("Battery" + j + ": Charged to " + (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity) + "% and current is " + BatteryInfo[j].Current + "mA. Health Manager is set in BIOS to Let IXVEVO manage my battery charging.");
                                }
                                else if (BattHealthOption == BAT_HEALTH_MAN_OPTIONS.BAT_MAX_HEALTH) /* Maximize My Battery Health */
                                {
                                    WriteDebugLogs("Battery" + j + ": Charged to " + (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity) + "% and current is " + BatteryInfo[j].Current + "mA. Health Manager is set in BIOS to 75% ~ 80% Maximize my battery health.");
                                }
                                else if (BattHealthOption == BAT_HEALTH_MAN_OPTIONS.BAT_MAX_DUR) /* Maximize My Battery Runtime */
                                {
                                    WriteDebugLogs("Battery" + j + ": Charged to " + (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity) + "% and current is " + BatteryInfo[j].Current + "mA. Health Manager is set in BIOS to 95% ~ 100% Maximize my battery duration.");
                                }

                                // in case swelling prevention to display
                                if (showBatteryHealthMsg)
                                {
                                    WriteDebugLogs("Show Battery Swelling Prevention Message.");
                                }
                            }
                            else
                            {
                                WriteDebugLogs("Battery" + j + ": Charged to " + (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity) + "% and current is " + BatteryInfo[j].Current + "mA. Battery Health Management not detected.");
                            }
                        }

                        // battery caring feature print
                        if ((HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB) ||
                            (HpSmbiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB) ||
                            isPerseusCPC(systemID))
                        {
                            // With BatteryCare at -1, the adaptive extender text is logged if it
                            // was found, and otherwise a care function not detected line is
                            // written.
                            if (BatteryCare != -1)  //is supported
                            {
                                if (BatteryCare == 50) //set to 50
                                {
                                    WriteDebugLogs("Battery" + j + ": Charged to " + (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity) + "% and current is " + BatteryInfo[j].Current + "mA. Battery care function is set in BIOS to 46%~50%.");
                                }
                                else if (BatteryCare == 80) //set to 80
                                {
                                    WriteDebugLogs("Battery" + j + ": Charged to " + (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity) + "% and current is " + BatteryInfo[j].Current + "mA. Battery care function is set in BIOS to 76%~80%.");
                                }
                                else if (BatteryCare == 100)  //set to 100
                                {
                                    WriteDebugLogs("Battery" + j + ": Charged to " + (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity) + "% and current is " + BatteryInfo[j].Current + "mA. Battery care function is set in BIOS to 96%~100%.");
                                }
                                // swelling prevent message
                                if (showBatteryCareMsg)
                                {
                                    WriteDebugLogs("Show Battery Swelling Prevention Message.");
                                }
                            }
                            else if (AdaptiveBatteryExtender.CompareTo("Not Supported") != 0) //Adaptive Battery Optimizer is supported
                            {
                                WriteDebugLogs("Battery" + j + ": Charged to " + (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity) + "% and current is " + BatteryInfo[j].Current + "mA. Adaptive Battery Optimizer is set in BIOS: " + AdaptiveBatteryExtender);
                            }
                            else
                            {
                                WriteDebugLogs("Battery" + j + ": Charged to " + (BatteryData[j].RemainingCapacity * 100 / BatteryInfo[j].FullChargeCapacity) + "% and current is " + BatteryInfo[j].Current + "mA. Battery Care function not detected.");
                            }

                        }
                        // The reason stored in BattMsgToDisplay is logged for each slot whose
                        // charge test did not run.
                        if (BatteryData[j].ChargeTest == false)
                        {
                            LogChargeTestDisabledStringMessages(BatteryData[j].BattMsgToDisplay, j);
                        }

                    }
                }
            }
        // Reached by the normal path, the recall path and the counterfeit goto. All of them have
        // assigned timeended and filled every slot's results by this point.
        WriteLog:
            GenerateXmlLogFile(BatteryCount, BatteryData, BatteryInfo, timestarted, timeended, ACPowerOn, ACadapterOK, BatteryLowTemp, HPBatteryCounterfeit, BattHealthOption, BatteryCare, sysInfoForBattRecall);

            // Any value not listed here passes, including 0xFF and results with a zero high
            // nibble. Battery 0 is judged first, and the first failing battery stops the method
            // with HandleTestError and false.
            switch (BatteryData[0].TestResult)
            {
                case 0x30:
                case 0x31:
                case 0x32:
                case 0x33:
                case 0x34:
                case 0x40:
                case 0x41:
                case 0x42:
                case 0x43:
                case 0x44:
                case 0x45:
                case 0x46:
                case 0x47:
                case 0x48:
                case 0x49:
                case 0x70:
                case 0x71:
                case 0x72:
                case 0x73:
                case 0x74:
                case 0x90:
                case 0x91:
                case 0x92:
                case 0x93:
                    // The message shows the code in lower-case hex, for example 0x42, unlike the
                    // upper-case debug lines above.
                    HandleTestError("Battery State Test Failed.  Battery 0 - Result 0x" + Convert.ToString(BatteryData[0].TestResult, 16), BatteryTestErrorCodes.ERROR_STATETEST_FAILURE);
                    return false;
            } // switch ( BatteryData[0].TestResult )

            // On these CPC systems batteries 1 and 2 are not state-tested, so they are not judged.
            if (isPerseusCPC(systemID))
            {
                // This return skips the checks for indexes 1 and 2, whose TestResult was not set
                // by this run.
                return true;
            }

            // Indexes 1 and 2 are judged with the same code list as battery 0, in slot order.
            switch (BatteryData[1].TestResult)
            {
                case 0x30:
                case 0x31:
                case 0x32:
                case 0x33:
                case 0x34:
                case 0x40:
                case 0x41:
                case 0x42:
                case 0x43:
                case 0x44:
                case 0x45:
                case 0x46:
                case 0x47:
                case 0x48:
                case 0x49:
                case 0x70:
                case 0x71:
                case 0x72:
                case 0x73:
                case 0x74:
                case 0x90:
                case 0x91:
                case 0x92:
                case 0x93:
                    HandleTestError("Battery State Test Failed.  Battery 1 - Result 0x" + Convert.ToString(BatteryData[1].TestResult, 16), BatteryTestErrorCodes.ERROR_STATETEST_FAILURE);
                    return false;
            } // switch ( BatteryData[1].TestResult )

            // Index 2 is read whatever SystemBatterySupport is, so the BatteryData array must have
            // at least three entries.
            switch (BatteryData[2].TestResult)
            {
                case 0x30:
                case 0x31:
                case 0x32:
                case 0x33:
                case 0x34:
                case 0x40:
                case 0x41:
                case 0x42:
                case 0x43:
                case 0x44:
                case 0x45:
                case 0x46:
                case 0x47:
                case 0x48:
                case 0x49:
                case 0x70:
                case 0x71:
                case 0x72:
                case 0x73:
                case 0x74:
                case 0x90:
                case 0x91:
                case 0x92:
                case 0x93:
                    HandleTestError("Battery State Test Failed.  Battery 2 - Result 0x" + Convert.ToString(BatteryData[2].TestResult, 16), BatteryTestErrorCodes.ERROR_STATETEST_FAILURE);
                    return false;
            } // switch ( BatteryData[2].TestResult )

            // Reached only when none of the three judged slots holds a listed failure code.
            return true;
        }//private bool BatteryStateTest()
        #endregion //#region BatteryStateTest

        #region BatteryTestCleanup
        /// <summary>
        /// Puts charge control back to Normal on indexes 0, 1, 2 and PLATFORM, then logs that the
        /// test was stopped. The reset is skipped when CurrentState is ParkingState.
        /// </summary>
        private void BatteryTestCleanup()
        {
            // Unlike the start of BatteryStateTest, index 2 is reset here without checking
            // SystemBatterySupport.
            if (CurrentState != ChargeTestStates.ParkingState)
            {
                SetBatteryChargeState(0, ChargeControl.Normal);
                SetBatteryChargeState(1, ChargeControl.Normal);
                SetBatteryChargeState(2, ChargeControl.Normal);
                SetBatteryChargeState(BatteryIndex.PLATFORM, ChargeControl.Normal);
            }
            DebugPrint("Battery Test Killed.  Cleaning Up and Exiting Test");
            // The completion percentage line is printed right after the cleanup line, to both the
            // debug monitor and the text log.
            DebugPrint("Update Percentage 100");
            WriteDebugLogs("Battery Test Killed.  Cleaning Up and Exiting Test");
            WriteDebugLogs("Update Percentage 100");
        }//private void BatteryTestCleanup()
        #endregion //#region BatteryTestCleanup

        #region specific model/system check
        //Support cells below in the CPC thinclient:
        // 825A2->(3110152)->400US, 400US (42WHr)
        // 825A2->(3110151)->500US, 100US (42WHr)
        // 825A2->(3110155)->400US, 400US (58WHr)
        // 825A2->(3110154)->500US, 100US (64WHr)
        //Support CPC model name list below
        //(8375) SKU = 825M2(ALL WW)
        //(8376) SKU = 825A2(ALL WW)
        private bool isPerseusCPC(string SystemID)
        {
            // True only for an exact match with one of these three IDs. IDs that only contain
            // them, or that differ in length or padding, return false.
            if (SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0 ||
                SystemID.CompareTo("8590") == 0 /* Bluejay */)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only ASCII '0' through '9' count. Other Unicode digit characters return false.
        /// </summary>
        private bool isdigit(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts ASCII digits and upper-case 'A' to 'C' only. For example, 'b' and 'D' return
        /// false.
        /// </summary>
        private bool isPackSupplierValid(char c)
        {
            if (c >= '0' && c <= '9' || c >= 'A' && c <= 'C')
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Maps '0'-'9' to 0-9, for example '7' gives 7. Any other character also gives 0, so a
        /// result of 0 does not prove the input was '0'.
        /// </summary>
        private uint AsciiDecimalDigit2Value(char DecDigitChar)
        {
            uint value = 0;
            if (DecDigitChar >= '0' && DecDigitChar <= '9')
            {
                // Subtracting the character code of '0' turns the digit into its value, since '0'
                // to '9' have consecutive codes.
                value = (uint)DecDigitChar - '0';
                return value;
            }
            return value;
        }
        #endregion

        #region Smbios

        //////////////////////////////////////////////////////////////////////////////
        // Function that obtains the IXVEVO family ID
        // return: HP_FAMILY_UNKNOWN means Fail to get SmBios data.
        //         HP_FAMILY_BUSINESS_NB or HP_FAMILY_CONSUMER_NB means success.
        //         HP_FAMILY_MAX   means get other family system(s).
        ///////////////////////////////////////////////////////////////////////////////

        private HP_SMBIOS_FAMILY SmbiosGetHpFamilyID()
        {
            // Returns HP_FAMILY_UNKNOWN when the raw data or the family string can't be read, one
            // of the two notebook families when the type 1 table strings contain a known marker,
            // and HP_FAMILY_MAX otherwise.
            SMBIOSdata smData = new SMBIOSdata();
            string systemFamily = "";

            if (!smData.GetRawData())
            {
                DebugPrint("Failed to get Smbios raw data.");
                WriteDebugLogs("Failed to get Smbios raw data.");
                return HP_SMBIOS_FAMILY.HP_FAMILY_UNKNOWN;
            }

            // Table type 1 is the SMBIOS System Information structure. The match is done on its
            // strings, upper-cased, as a substring.
            if (smData.GetTableStrings(1, ref systemFamily))
            {
                // The business marker is checked first, so a string that contains both markers is
                // reported as business.
                if (systemFamily.ToUpper().Contains("103C_5336AN"))
                {
                    WriteDebugLogs("HP_SMBIOS_FAMILY : BUSINESS NB.");
                    return HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB;
                }
                if (systemFamily.ToUpper().Contains("103C_5335KV"))
                {
                    WriteDebugLogs("HP_SMBIOS_FAMILY: CONSUMER NB");
                    return HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB;
                }
            }
            else //failed to get platform type
            {
                DebugPrint("Failed to get system family.");
                WriteDebugLogs("Failed to get system family.");
                return HP_SMBIOS_FAMILY.HP_FAMILY_UNKNOWN;
            }

            // A readable family string with neither marker lands here. BatteryStateTest then reads
            // none of the care, health or low-temperature settings.
            return HP_SMBIOS_FAMILY.HP_FAMILY_MAX;
        }
        #endregion Smbios

        #region Battery DeepDischarge Test Calls

        /// <summary>
        /// Reads the Batt_LTemp BIOS setting over WMI and sets one flag for each of up to three
        /// batteries. It returns false when the setting is blank or the query throws a
        /// ManagementException, and true otherwise.
        /// </summary>
        private bool GetBatteryLowTemp(bool[] BattLowTemp)
        {
            String wmiResult = "";
            // Three slots are cleared first, so the caller's array must hold at least three
            // entries.
            int nDataSlot = 3;

            try
            {
                // Clearing happens before the query, so a blank setting or a query error still
                // leaves every slot false.
                for (int i = 0; i < nDataSlot; i++)
                {
                    BattLowTemp[i] = false;
                }
                ManagementObjectSearcher theSearch = new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Batt_LTemp'");
                // If several instances match, the value from the last one is kept. If none match,
                // no slot is set after the clear and the method still returns true.
                foreach (ManagementObject result in theSearch.Get())
                {
                    PropertyDataCollection SettingProperties = result.Properties;
                    if (SettingProperties["Value"].Value != null)
                    {
                        wmiResult = SettingProperties["Value"].Value.ToString();
                    }
                    else
                    { //Setting is blank
                        WriteDebugLogs("Batt_LTemp section was blank.");
                        return false;
                    }
                }// Each HP_BIOSSetting instance
                // The value is split on single spaces, and every second token carries a flag.
                // Tokens 2, 4 and 6 map to slots 0, 1 and 2 through (idx - 1) / 2.
                String[] values = wmiResult.Split(' ');
                int idx = 0;
                foreach (String value in values)
                {
                    idx++;
                    if (0 == (idx % 2))
                    {
                        // A flag token containing "00" anywhere turns the slot off, and any other
                        // text turns it on. For example, "01" sets true and "00" sets false.
                        if (value.Contains("00"))
                        {
                            BattLowTemp[(idx - 1) / 2] = false;
                        }
                        else
                        {
                            BattLowTemp[(idx - 1) / 2] = true;
                        }
                        DebugPrint("Battery" + ((idx - 1) / 2).ToString() + " Batt_LTemp is set to " + BattLowTemp[(idx - 1) / 2].ToString());
                        WriteDebugLogs("Battery" + ((idx - 1) / 2).ToString() + " Batt_LTemp is set to " + BattLowTemp[(idx - 1) / 2].ToString());
                    }
                }
            }
            catch (ManagementException err)
            {
                DebugPrint("An error occurred while querying for WMI data: " + err.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + err.Message);
                return false;
            }
            return true;
        }//private bool GetBatteryLowTemp(bool[] BattLowTemp)

        //get Battery Data from HP_BIOSSetting::Battery Care Function
        //
        // return values : false-command failure
        //                 true-success operation
        private bool GetBatteryCareFunction(ref int BatteryCare)
        {
            String TempVal = "";
            bool found = false;

            try
            {
                ManagementObjectSearcher theSearch = new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Battery Care Function'");

                foreach (ManagementObject result in theSearch.Get())
                {
                    PropertyDataCollection SettingProperties = result.Properties;
                    if (SettingProperties["Value"].Value != null)
                    {
                        // found separates "no matching instance" from "an instance with a null
                        // value". The null case returns false at once.
                        found = true;
                        TempVal = SettingProperties["Value"].Value.ToString();
                    }
                    else
                    { //Setting is blank
                        WriteDebugLogs("Battery Care Function section was blank.");
                        return false;
                    }
                }// Each HP_BIOSSetting instance
                // The caller keeps its own BatteryCare value here, which is -1 in
                // BatteryStateTest.
                if (!found)
                {
                    WriteDebugLogs("Battery Care Function section was not found.");
                    return false;
                }

                //first, separate value from certain string
                //BX *100;O   - Battery Care Function enabled to 100% time
                //Battery Care Function *100 - factory raw setting
                //BX *80;O    - Battery Care Function enabled to 80% time 
                //Battery Care Function *80 - factory raw setting
                //BX *50;O    - Battery Care Function enabled to 50% time
                //Battery Care Function *50 - factory raw setting
                //BX *OFF;D   - Battery Care Function enabled to OFF time
                //Battery Care Function *OFF *0- factory raw setting
                if (TempVal.Contains("*100"))
                {
                    BatteryCare = 100;
                    WriteDebugLogs("Battery Care Function section was set to 100.");
                }
                else if (TempVal.Contains("*80"))
                {
                    BatteryCare = 80;
                    WriteDebugLogs("Battery Care Function section was set to 80.");
                }
                else if (TempVal.Contains("*50"))
                {
                    BatteryCare = 50;
                    WriteDebugLogs("Battery Care Function section was set to 50.");
                }
                else
                {
                    WriteDebugLogs("Battery Care Function section was not as expected.");
                    BatteryCare = -1;
                    return false;
                }
            }
            catch (ManagementException err)
            {
                DebugPrint("An error occurred while querying for WMI data: " + err.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + err.Message);
                // Writing -1 on an exception lets the caller's checks for -1 treat the feature as
                // not supported.
                BatteryCare = -1;
                return false;
            }
            return true;
        }
        #endregion //#region Battery DeepDischarge Test Calls
    }
}
