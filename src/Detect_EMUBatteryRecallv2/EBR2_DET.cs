/*
 * Decides whether a machine's batteries are recalled by running three checks in order. First, the
 * system ID must appear in an embedded XML list. Second, characters 4 to 6 of the system serial
 * number must parse to a number no greater than 844. Third, a web-service lookup must mark a
 * detected battery as Recall. When BT.GetTestModeInput() returns true, the first two checks are
 * bypassed. The result is written back into the caller's SystemInfo as RecallState values on both
 * battery slots, and each step logs through BT and swallows its own exceptions.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using BatteryTest.Properties;
using IXVEVO.BRCU;

namespace Detect_EMUBatteryRecallv2
{
    class EBR2_DET
    {
        string sysId = string.Empty;
        string serialNumber = string.Empty;
        /// <summary>
        /// These flags are only ever set to true here and never reset, so a second runDetection
        /// call on the same instance keeps any earlier true result.
        /// </summary>
        bool isSysIdOk = false;
        bool isSNok = false;
        bool recallNeed;
        BatteryTest.Program BT = new BatteryTest.Program();

        public void runDetection(ref IXVEVO.BRCU.SystemInfo sysInfo)
        {
            this.BT.WriteDebugLogs("Battery Recall Detection Started...");

            this.BT.WriteDebugLogs("Starting Detect SysIds:");
            try
            {
                this.sysId = BT.GetSystemID();
                // Looks for a SysId child of the resource's root whose text equals the current ID.
                // FirstOrDefault yields null when none matches, so the Equals test below fails and
                // isSysIdOk stays false.
                string resxSysId = XDocument.Parse(Resources.EMUBatteryRecall_v2_SysId).Root.Elements("SysId").Select(element => element.Value).Where(s => s == this.sysId).FirstOrDefault();
                if (this.sysId.Equals(resxSysId))
                {
                    this.isSysIdOk = true;
                }

                if (this.isSysIdOk)
                {
                    this.BT.WriteDebugLogs("This SysId is : " + this.sysId + " . Excepted a True, got " + this.isSysIdOk.ToString());
                }
                else
                {
                    this.BT.WriteDebugLogs("This SysId is not included in the list, Actual Value is: " + this.sysId);
                    this.BT.WriteDebugLogs("There is no battery recall for this SysID.");
                }
            }
            catch (Exception ex)
            {
                // An exception here, such as a null ID reaching Equals, is logged and leaves
                // isSysIdOk false, so only test mode lets detection continue past this point.
                this.BT.WriteDebugLogs("An exception occurred while getting the SysId Value !!! " + ex.Message);
            }

            if (this.isSysIdOk || this.BT.GetTestModeInput())
            {
                this.BT.WriteDebugLogs("Starting Detect SerialNumber:");
                try
                {                  
                    // serialNumber is filled by reference. If this call returns false, isSNok
                    // stays false and the log line below is skipped.
                    if (BT.GetSystemSerialNumber(ref serialNumber))
                    {
                        // Parses the three characters at indexes 3 to 5. For "ABC843XYZ" this
                        // gives 843, which passes, while 845 would not. A serial shorter than six
                        // characters, or one with non-digits there, throws into the catch and
                        // leaves isSNok false.
                        if (Convert.ToInt32(this.serialNumber.Substring(3, 3)) <= 844) { this.isSNok = true; }
                        this.BT.WriteDebugLogs("This SerialNumber is : " + this.serialNumber + " . Excepted a True, got " + this.isSNok.ToString());
                    }
                }
                catch (Exception ex)
                {
                    this.BT.WriteDebugLogs("An exception occurred while getting the SerialNumber Value !!! " + ex.Message);
                }

                if (this.isSNok || this.BT.GetTestModeInput())
                {
                    this.BT.WriteDebugLogs("Starting Detect Batteries and Check Status:");
                    try
                    {
                        // A null sysInfo skips the battery check entirely and leaves recallNeed
                        // unchanged.
                        if (sysInfo != null)
                        {
                            // ReadSystemInfo must run before ValidateBatteries, because the web
                            // lookup only happens when NumDetectedBatteries, which this read
                            // fills, is above zero.
                            sysInfo.ReadSystemInfo();
                            this.BT.WriteDebugLogs("Primary Battery ( CT:" + sysInfo.PrimaryBattery.CTNumber + ", SN:" + sysInfo.PrimaryBattery.SerialNumber + " )");
                            this.BT.WriteDebugLogs("Secondary Battery ( CT:" + sysInfo.SecondaryBattery.CTNumber + ", SN:" + sysInfo.SecondaryBattery.SerialNumber + " )");

                            ValidateBatteries(ref sysInfo);

                            // An exact match on this service message marks both slots NotAvailable
                            // instead of judging their states.
                            if (sysInfo.WebxStatus == "Web service is not available , please check back later")
                            {
                                this.BT.WriteDebugLogs(sysInfo.WebxStatus);
                                sysInfo.PrimaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NotAvailable;
                                sysInfo.SecondaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NotAvailable;
                                this.recallNeed = false;
                            }
                            else {
                                bool primreturnval = false;
                                bool secondreturnval = false;

                                // A slot counts only when it holds a real battery, meaning its CT
                                // number is not the placeholder set by SystemInfo, and the service
                                // marked it Recall.
                                if ((sysInfo.PrimaryBattery.CTNumber != "No Battery Detected") && (sysInfo.PrimaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recall))
                                {
                                    primreturnval = true;
                                }

                                if ((sysInfo.SecondaryBattery.CTNumber != "No Battery Detected") && (sysInfo.SecondaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recall))
                                {
                                    secondreturnval = true;
                                }

                                this.recallNeed = primreturnval || secondreturnval;

                                this.BT.WriteDebugLogs("Primary Battery  Status : " + sysInfo.PrimaryBattery.RecallState.ToString());
                                this.BT.WriteDebugLogs("Secondary Battery  Status : " + sysInfo.SecondaryBattery.RecallState.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.BT.WriteDebugLogs("An exception occurred while getting the Battery Recall State : " + ex.Message);
                    }
                }
                else
                {
                    // The serial check failed without test mode, so both slots are reported
                    // NoRecall without contacting the service.
                    sysInfo.PrimaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NoRecall;
                    sysInfo.SecondaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NoRecall;
                }
            }
            else
            {
                // The system ID is not listed and test mode is off, so the same NoRecall result is
                // set and the serial and battery checks are skipped.
                sysInfo.PrimaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NoRecall;
                sysInfo.SecondaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NoRecall;
            }

            this.BT.WriteDebugLogs("... Battery Recall Detection Ended");
        }

        /// <summary>
        /// Calls the web service only when at least one battery was detected. With zero batteries
        /// it returns true without a lookup, and any exception makes it return false.
        /// </summary>
        bool ValidateBatteries(ref SystemInfo sysInfo)
        {
            bool ret_val = true;
            try
            {
                if (sysInfo.NumDetectedBatteries > 0)
                {
                    this.BT.WriteDebugLogs("Battery detected : Start Battery Validation through Webservice.");
                    WebServices webService = new WebServices();
                    ret_val = webService.GetBatteryStatus(ref sysInfo);
                }       
            }
            catch (Exception ex)
            {
                ret_val = false;
                this.BT.WriteDebugLogs("An exception occurred 'ValidateBatteries' : " + ex.Message);
            }

            return ret_val;
        }
    }
}
