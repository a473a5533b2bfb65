/*
 * Reads HP BIOS settings over WMI from the root\HP\InstrumentedBIOS namespace and turns them into
 * flags, enum values and display strings. It also extracts a manufacturing date from a battery
 * serial number and flags batteries whose CTLabel matches fixed patterns. Each settings query
 * selects HP_BIOSSetting rows by setting name, keeps the last non-null Value, and looks for the
 * option marked with a leading asterisk. A null Value ends a query with false, and a
 * ManagementException is reported through both DebugPrint and WriteDebugLogs.
 * SetAdaptiveBatteryExtenderString combines the two adaptive queries into one label and reads the
 * status only when the feature is enabled.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;

namespace BatteryTest
{
    partial class Program
    {
        /// <summary>
        /// Sets the ref argument to 1 for enabled or 0 for disabled and returns true, reading the
        /// 'Adaptive Battery Extender' setting first. Only when that setting is absent does it read
        /// 'Adaptive Battery Optimizer'. On a false return the ref argument is either -1 or left at
        /// the caller's value, depending on which path failed.
        /// </summary>
        private bool GetAdaptiveBatteryExtender(ref int AdaptiveBatteryExtender)
        {
            string abestring = "";
            ManagementScope oMs = new ManagementScope("root\\HP\\InstrumentedBIOS");
            ObjectQuery oQuery = new ObjectQuery("SELECT * FROM HP_BIOSSetting where Name='Adaptive Battery Extender'");
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            bool found = false;

            /* Query the Adaptive Battery Extender setting first. */
            try
            {
                ManagementObjectCollection oReturnCollection = oSearcher.Get();
                PropertyDataCollection wmiProperties;

                // When several instances match, the last non-null Value wins. A single null Value
                // returns false at once, leaves the ref argument untouched and skips the Optimizer
                // fallback.
                foreach (ManagementObject oReturn in oReturnCollection)
                {
                    wmiProperties = oReturn.Properties;
                    if (wmiProperties["Value"].Value != null)
                    {
                        found = true;
                        abestring = wmiProperties["Value"].Value.ToString();
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Extender section was blank.");
                        return false;
                    }
                }
                // An empty result does not return here. It falls out of the try block into the
                // Optimizer query, which is the only way to reach the fallback.
                if (!found)
                {
                    WriteDebugLogs("Adaptive Battery Extender section was not found.");
                }
                else
                {
                    // Substring tests pick the asterisk-marked option. For example, a value such
                    // as "Disable,*Enable" contains "*Enable", so the result is 1. "*Enable" is
                    // tested before "*Disable".
                    if (abestring.Contains("*Enable"))  // Adaptive Battery Extender is enabled.
                    {
                        AdaptiveBatteryExtender = 1;
                        WriteDebugLogs("Adaptive Battery Extender section shows *Enabled.");
                        return true;
                    }
                    if (abestring.Contains("*Disable"))    // Adaptive Battery Extender is disabled.
                    {
                        AdaptiveBatteryExtender = 0;
                        WriteDebugLogs("Adaptive Battery Extender section shows *Disabled.");
                        return true;
                    }
                    // A value with neither marker gives -1 and false, and the Optimizer setting is
                    // not tried.
                    WriteDebugLogs("Adaptive Battery Extender section was not as expected.");
                    AdaptiveBatteryExtender = -1;
                    return false;
                }
            }
            catch (ManagementException e)
            {
                // Only ManagementException is caught. Any other exception from the query leaves
                // the method. A WMI error here also skips the fallback.
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                AdaptiveBatteryExtender = -1;
                return false;
            }

            /* Fall back to the Adaptive Battery Optimizer setting. */
            ObjectQuery oQuery2 = new ObjectQuery("SELECT * FROM HP_BIOSSetting where Name='Adaptive Battery Optimizer'");
            // Reuses the same scope. found is still false on entry, because only the not-found
            // path gets here.
            ManagementObjectSearcher oSearcher2 = new ManagementObjectSearcher(oMs, oQuery2);
            try
            {
                ManagementObjectCollection oReturnCollection2 = oSearcher2.Get();
                foreach (ManagementObject oReturn in oReturnCollection2)
                {
                    PropertyDataCollection wmiProperties = oReturn.Properties;
                    if (wmiProperties["Value"].Value != null)
                    {
                        found = true;
                        abestring = wmiProperties["Value"].Value.ToString();
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Optimizer section was blank.");
                        return false;
                    }
                }
                if (!found)
                {
                    WriteDebugLogs("Adaptive Battery Optimizer section was not found.");
                    return false;
                }
                // Uses the same marker-to-value mapping as the Extender setting: 1 for "*Enable",
                // 0 for "*Disable", otherwise -1 with false.
                if (abestring.Contains("*Enable"))  // Adaptive Battery Extender is enabled.
                {
                    AdaptiveBatteryExtender = 1;
                    WriteDebugLogs("Adaptive Battery Optimizer section shows *Enabled.");
                }
                else if (abestring.Contains("*Disable"))    // Adaptive Battery Extender is disabled.
                {
                    AdaptiveBatteryExtender = 0;
                    WriteDebugLogs("Adaptive Battery Optimizer section shows *Disabled.");
                }
                else
                {
                    WriteDebugLogs("Adaptive Battery Optimizer section was not as expected.");
                    AdaptiveBatteryExtender = -1;
                    return false;
                }
                return true;
            }
            catch (ManagementException e)
            {
                // Unlike the first query, this handler does not write -1, so the ref argument
                // keeps whatever the caller passed. The method then returns false below.
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sets the ref argument to 1 for activated or 0 for not activated, reading 'Adaptive
        /// Battery Extender Status' and falling back to 'Adaptive Battery Optimizer Status' only
        /// when the first returns no rows. Blank values and unexpected values return false without
        /// a fallback.
        /// </summary>
        private bool GetAdaptiveBatteryExtenderStatus(ref int AdaptiveBatteryExtenderStatus)
        {
            string abestring = "";
            ManagementScope oMs = new ManagementScope("root\\HP\\InstrumentedBIOS");
            ObjectQuery oQuery = new ObjectQuery("SELECT * FROM HP_BIOSSetting where Name='Adaptive Battery Extender Status'");
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            bool found = false;

            /* Query the Adaptive Battery Extender Status setting first. */
            try
            {
                ManagementObjectCollection oReturnCollection = oSearcher.Get();
                PropertyDataCollection wmiProperties;

                foreach (ManagementObject oReturn in oReturnCollection)
                {
                    wmiProperties = oReturn.Properties;
                    if (wmiProperties["Value"].Value != null)
                    {
                        found = true;
                        abestring = wmiProperties["Value"].Value.ToString();
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Extender Status section was blank.");
                        return false;
                    }
                }
                if (!found)
                {
                    WriteDebugLogs("Adaptive Battery Extender Status section was not found.");
                }
                else
                {
                    // The order of these tests cannot misclassify a "*Not Activated" value,
                    // because in that text the asterisk comes before "Not", so "*Activated" does
                    // not occur in it.
                    if (abestring.Contains("*Activated"))  // Adaptive Battery Extender is activated.
                    {
                        AdaptiveBatteryExtenderStatus = 1;
                        WriteDebugLogs("Adaptive Battery Extender Status section shows *Activated.");
                        return true;
                    }
                    if (abestring.Contains("*Not Activated"))    // Adaptive Battery Extender is not activated.
                    {
                        AdaptiveBatteryExtenderStatus = 0;
                        WriteDebugLogs("Adaptive Battery Extender Status section shows *Not Activated.");
                        return true;
                    }
                    WriteDebugLogs("Adaptive Battery Extender Status section was not as expected.");
                    AdaptiveBatteryExtenderStatus = -1;
                    return false;
                }
            }
            catch (ManagementException e)
            {
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                AdaptiveBatteryExtenderStatus = -1;
                return false;
            }

            /* Fall back to the Adaptive Battery Optimizer Status setting. */
            ObjectQuery oQuery2 = new ObjectQuery("SELECT * FROM HP_BIOSSetting where Name='Adaptive Battery Optimizer Status'");
            // The fallback path logs with the same "Extender Status" wording, so its log lines
            // cannot be told apart from those of the first query.
            ManagementObjectSearcher oSearcher2 = new ManagementObjectSearcher(oMs, oQuery2);
            try
            {
                ManagementObjectCollection oReturnCollection2 = oSearcher2.Get();
                foreach (ManagementObject oReturn in oReturnCollection2)
                {
                    PropertyDataCollection wmiProperties = oReturn.Properties;
                    if (wmiProperties["Value"].Value != null)
                    {
                        found = true;
                        abestring = wmiProperties["Value"].Value.ToString();
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Extender Status section was blank.");
                        return false;
                    }
                }
                if (!found)
                {
                    WriteDebugLogs("Adaptive Battery Extender Status section was not found.");
                    return false;
                }
                // Uses the same mapping as above: 1 for "*Activated", 0 for "*Not Activated",
                // otherwise -1 with false.
                if (abestring.Contains("*Activated"))  // Adaptive Battery Extender is activated.
                {
                    AdaptiveBatteryExtenderStatus = 1;
                    WriteDebugLogs("Adaptive Battery Extender Status section shows *Activated.");
                }
                else if (abestring.Contains("*Not Activated"))    // Adaptive Battery Extender is not activated.
                {
                    AdaptiveBatteryExtenderStatus = 0;
                    WriteDebugLogs("Adaptive Battery Extender Status section shows *Not Activated.");
                }
                else
                {
                    WriteDebugLogs("Adaptive Battery Extender Status section was not as expected.");
                    AdaptiveBatteryExtenderStatus = -1;
                    return false;
                }
                return true;
            }
            catch (ManagementException e)
            {
                // Here a WMI error does set -1 before returning false.
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                AdaptiveBatteryExtenderStatus = -1;
                return false;
            }
        }

        /// <summary>
        /// Writes one of four labels into the ref argument. ABEValue and ABEStatus start at -1 but
        /// are only read after a successful call.
        /// </summary>
        private void SetAdaptiveBatteryExtenderString(ref string AdaptiveExtenderString)
        {
            int ABEValue = -1;
            int ABEStatus = -1;
            if (GetAdaptiveBatteryExtender(ref ABEValue))
            {
                // A disabled feature is labelled without querying the status setting at all.
                if (ABEValue == 0)
                {
                    AdaptiveExtenderString = "Disabled/Not Activated";
                }
                else
                {
                    // Any outcome other than a confirmed status of 1 counts as not activated,
                    // including a failed or unsupported status query.
                    if (GetAdaptiveBatteryExtenderStatus(ref ABEStatus))
                    {
                        if (ABEStatus == 1)
                        {
                            AdaptiveExtenderString = "Enabled/Activated";
                        }
                        else
                        {
                            AdaptiveExtenderString = "Enabled/Not Activated";
                        }
                    }
                    else
                    {
                        AdaptiveExtenderString = "Enabled/Not Activated";
                    }
                }
                return;
            }
            else
            {
                // Every false return from GetAdaptiveBatteryExtender lands here: a missing, blank
                // or unrecognised setting, or a WMI error.
                AdaptiveExtenderString = "Not Supported";
            }
        }

        /* Get Serial Number */
        public bool GetSystemSerialNumber(ref string serialNumber)
        {
            // Copies the 'Serial Number' BIOS setting value into the ref argument and returns
            // true, or returns false when the setting is missing, blank or the query fails.
            ManagementScope oMs = new ManagementScope("root\\HP\\InstrumentedBIOS");
            ObjectQuery oQuery = new ObjectQuery("SELECT * FROM HP_BIOSSetting where Name='Serial Number'");
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            bool found = false;

            try
            {
                ManagementObjectCollection oReturnCollection = oSearcher.Get();
                PropertyDataCollection wmiProperties;

                foreach (ManagementObject oReturn in oReturnCollection)
                {
                    wmiProperties = oReturn.Properties;
                    if (wmiProperties["Value"].Value != null)
                    {
                        found = true;
                        // The ref argument is overwritten for each non-null instance. If a later
                        // instance is null, the method returns false with the earlier value
                        // already written.
                        serialNumber = wmiProperties["Value"].Value.ToString();
                    }
                    else
                    {
                        WriteDebugLogs("Serial Number section was blank.");
                        return false;
                    }
                }
                if (!found)
                {
                    WriteDebugLogs("Serial Number section was not found.");
                    return false;
                }
            }
            catch (ManagementException e)
            {
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps the asterisk-marked option of the 'Battery Health Manager' setting to a
        /// BAT_HEALTH_MAN_OPTIONS value. A missing or blank setting returns false without touching
        /// the ref argument. An unrecognised value or a WMI error sets BAT_UNKNOWN.
        /// </summary>
        private bool GetBatteryHealthManager(ref BAT_HEALTH_MAN_OPTIONS BatteryHealthManager)
        {
            ManagementScope oMs = new ManagementScope("root\\HP\\InstrumentedBIOS");
            ObjectQuery oQuery = new ObjectQuery("SELECT * FROM HP_BIOSSetting where Name='Battery Health Manager'");
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            bool found = false;
            string BatteryHealthManagerString = "";

            try
            {
                ManagementObjectCollection oReturnCollection = oSearcher.Get();
                PropertyDataCollection wmiProperties;

                foreach (ManagementObject oReturn in oReturnCollection)
                {
                    wmiProperties = oReturn.Properties;
                    if (wmiProperties["Value"].Value != null)
                    {
                        found = true;
                        BatteryHealthManagerString = wmiProperties["Value"].Value.ToString();
                    }
                    else
                    {
                        WriteDebugLogs("Battery Health Manager section was blank.");
                        return false;
                    }
                }
                if (!found)
                {
                    WriteDebugLogs("Battery Health Manager section was not found.");
                    return false;
                }

                // The three option texts differ after "*Maximize my battery", so at most one of
                // the first two tests can match a single marked option.
                if (BatteryHealthManagerString.Contains("*Maximize my battery health"))
                {
                    BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_MAX_HEALTH;
                    WriteDebugLogs("Battery Health Manager section was set to \"Maximize my battery health\".");
                }
                else if (BatteryHealthManagerString.Contains("*Let HP manage my battery charging"))
                {
                    BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_HP_MAN;
                    WriteDebugLogs("Battery Health Manager section was set to \"Let HP manage my battery charging\".");
                }
                else if (BatteryHealthManagerString.Contains("*Maximize my battery duration"))
                {
                    BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_MAX_DUR;
                    WriteDebugLogs("Battery Health Manager section was set to \"Maximize my battery duration\".");
                }
                else
                {
                    WriteDebugLogs("Battery Health Manager section was not as expected.");
                    BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN;
                    return false;
                }
            }
            catch (ManagementException e)
            {
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds a date right after a whitespace character, in either "YYYY/MM/DD" or "MM/DD/YYYY"
        /// form, and returns true with the three ref values set only when the numbers pass the
        /// range check. SerialNumber must not be null, since its Length is read. An empty string
        /// returns false.
        /// </summary>
        private bool GetBatteryDateFromSerialNumber(string SerialNumber, ref uint MFGYear, ref uint MFGMonth, ref uint MFGDay)
        {
            int SerialCount;
            uint TmpYear;
            uint TmpMonth;
            uint TmpDay;
            bool found = false;
            // These placeholder strings contain no digits, so the digit test below fails until a
            // slash pattern has actually copied digits into them.
            string MonthString = "MM";
            string DayString = "DD";
            string YearString = "YYYY";

            /*
             * The date in a battery serial number follows a whitespace character.
             */
            SerialCount = 0;
            while (SerialCount < SerialNumber.Length)
            {
                if (SerialNumber[SerialCount] != ' ' &&
                    SerialNumber[SerialCount] != '\t' &&
                    SerialNumber[SerialCount] != '\n' &&
                    SerialNumber[SerialCount] != '\r' &&
                    SerialNumber[SerialCount] != '\f' &&
                    SerialNumber[SerialCount] != '\v')
                {
                    SerialCount++;
                    continue;
                }
                // Needs ten characters after the whitespace. Later whitespace positions are only
                // further right, so once this fails no later position can fit, and the scan stops.
                if (SerialCount + 10 >= SerialNumber.Length)
                {
                    break;
                }
                // Tries the year-first form. For "ABC 2013/01/28", the whitespace is at index 3
                // and the slashes are at 8 and 11. That gives year "2013", month "01" and day
                // "28".
                if (SerialNumber[SerialCount + 5] == '/' && SerialNumber[SerialCount + 8] == '/')
                {
                    MonthString = SerialNumber.Substring(SerialCount + 6, 2); // Month must be decimal of 1 to 12.
                    DayString = SerialNumber.Substring(SerialCount + 9, 2); // Day must be decimal of 1 to 31.
                    YearString = SerialNumber.Substring(SerialCount + 1, 4); // Year must be after 2000.
                }
                // This test also runs when the slashes did not match, but then it sees the
                // previous strings. Those are either the non-digit placeholders or an earlier
                // candidate that already failed, so it cannot succeed by mistake.
                if (isdigit(MonthString[0]) &&
                    isdigit(MonthString[1]) &&
                    isdigit(DayString[0]) &&
                    isdigit(DayString[1]) &&
                    isdigit(YearString[0]) &&
                    isdigit(YearString[1]) &&
                    isdigit(YearString[2]) &&
                    isdigit(YearString[3]))
                {
                    // The first position whose fields are all digits ends the search. If its
                    // numbers later fail the range check, no other position is tried.
                    found = true;
                    break;
                }
                SerialCount++;
            }
            /* Have another tries with different format. */
            if (!found)
            {
                // Only runs when the year-first form found nothing. The strings may still hold a
                // failed candidate from the first pass, which again cannot pass the digit test.
                SerialCount = 0;
                while (SerialCount < SerialNumber.Length)
                {
                    if (SerialNumber[SerialCount] != ' ' &&
                        SerialNumber[SerialCount] != '\t' &&
                        SerialNumber[SerialCount] != '\n' &&
                        SerialNumber[SerialCount] != '\r' &&
                        SerialNumber[SerialCount] != '\f' &&
                        SerialNumber[SerialCount] != '\v')
                    {
                        SerialCount++;
                        continue;
                    }
                    if (SerialCount + 10 >= SerialNumber.Length)
                    {
                        break;
                    }
                    // Tries the month-first form. For "ABC 01/28/2013", the whitespace is at 3 and
                    // the slashes are at 6 and 9. That gives month "01", day "28" and year "2013".
                    if (SerialNumber[SerialCount + 3] == '/' && SerialNumber[SerialCount + 6] == '/')
                    {
                        MonthString = SerialNumber.Substring(SerialCount + 1, 2); // Month must be decimal of 1 to 12.
                        DayString = SerialNumber.Substring(SerialCount + 4, 2); // Day must be decimal of 1 to 31.
                        YearString = SerialNumber.Substring(SerialCount + 7, 4); // Year must be after 2000.
                    }
                    if (isdigit(MonthString[0]) &&
                        isdigit(MonthString[1]) &&
                        isdigit(DayString[0]) &&
                        isdigit(DayString[1]) &&
                        isdigit(YearString[0]) &&
                        isdigit(YearString[1]) &&
                        isdigit(YearString[2]) &&
                        isdigit(YearString[3]))
                    {
                        found = true;
                        break;
                    }
                    SerialCount++;

                }
            }

            if (found)
            {
                // Builds the numbers digit by digit. "2013" becomes 2*1000 + 0*100 + 1*10 + 3 =
                // 2013, and "01" becomes 0*10 + 1 = 1.
                TmpMonth = AsciiDecimalDigit2Value(MonthString[0]) * 10 + AsciiDecimalDigit2Value(MonthString[1]);
                TmpDay = AsciiDecimalDigit2Value(DayString[0]) * 10 + AsciiDecimalDigit2Value(DayString[1]);
                TmpYear = AsciiDecimalDigit2Value(YearString[0]) * 1000 + AsciiDecimalDigit2Value(YearString[1]) * 100 +
                    AsciiDecimalDigit2Value(YearString[2]) * 10 + AsciiDecimalDigit2Value(YearString[3]);
                // Accepts a month from 1 to 12, a day from 1 to 31 in any month, and a year of
                // 2000 or later. Otherwise the ref arguments keep their incoming values.
                if (TmpMonth > 0 && TmpMonth < 13 && TmpDay > 0 && TmpDay < 32 && TmpYear > 1999)
                {
                    MFGYear = TmpYear;
                    MFGMonth = TmpMonth;
                    MFGDay = TmpDay;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if any supported battery has a CTLabel containing one of the two label
        /// patterns. Each such battery is also marked in HPBatteryCounterfeit.
        /// </summary>
        private bool NonHPBatteryDetection(Program BT)
        {
            // These arrays hold three entries each, indexed by battery, so the loop relies on the
            // supported battery count being at most three.
            XmlDocument[] xdoc = new XmlDocument[3];
            BatteryData[] BD = new BatteryData[3];
            BatteryInfo[] BI = new BatteryInfo[3];

            object batteryInfoXml;
            string CounterfeitBatteryChamberString = "0123456789ABCDE";
            string CounterfeitBatteryOneString = "20130128A2168-N";
            bool counterfeit = false;

            // The count is stored on BT as well as used as the loop bound, so later code reading
            // SystemBatterySupport sees the value fetched here.
            BT.SystemBatterySupport = BT.GetSupportedBatteryCount();
            for (byte BatteryIndex = 0; BatteryIndex < BT.SystemBatterySupport; BatteryIndex++)
            {
                // If any battery's info cannot be read, the whole call returns false. This
                // includes batteries already flagged at earlier indexes, although their
                // HPBatteryCounterfeit entries stay set.
                if (BT.GetBatteryInfo(BatteryIndex, out batteryInfoXml) == 0)
                {
                    xdoc[BatteryIndex] = new XmlDocument();
                    // A GetBatteryInfo return of 0 means success, and the out object is cast to a
                    // string of XML. Malformed XML would make LoadXml throw, and this method does
                    // not catch that.
                    xdoc[BatteryIndex].LoadXml((string)batteryInfoXml);
                }
                else
                {
                    DebugPrint("NonHPBatteryDetection(): Failed to get battery info.");
                    WriteDebugLogs("NonHPBatteryDetection(): Failed to get battery info.");
                    return false;
                }
                // ParseBatteryData receives the whole arrays and the index, and the CTLabel check
                // below reads BD at that same index.
                ParseBatteryData(BatteryIndex, xdoc, BD, BI);
                // Both tests are plain substring matches, so the patterns count anywhere inside
                // the label.
                if (BD[BatteryIndex].CTLabel.Contains(CounterfeitBatteryChamberString)
                    || BD[BatteryIndex].CTLabel.Contains(CounterfeitBatteryOneString))
                {
                    // The flag is written on this instance, not on BT, and nothing here clears
                    // entries for batteries that do not match.
                    HPBatteryCounterfeit[BatteryIndex] = true;
                    counterfeit = true;
                }
            }
            // Returns true when at least one battery matched. A battery count of zero skips the
            // loop and returns false.
            return counterfeit;
        }
    }
}
