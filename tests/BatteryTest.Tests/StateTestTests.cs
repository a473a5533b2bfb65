/*
 * Runs the battery state test on the copied batteries.xml and checks its verdicts, the debug log
 * and battery.xml through Entry. Helpers edit BIOS settings and the SMBIOS data in the copied
 * wmi-data.xml, and build raw SMBIOS bytes, before the program reads them. Later tests call single
 * private helpers directly, passing values through object arrays whose output slots reflection
 * fills. These cover the health manager and care settings, the family read from SMBIOS, the pack
 * supplier, the cell-voltage flags and the date parsed from a serial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using IXVEVO.BRCU;
using Xunit;

namespace BatteryTest.Tests
{
    public class StateTestTests
    {
        /// <summary>
        /// Picks the one result element whose instance attribute equals the slot, then its one
        /// child of the given kind whose i attribute equals i. Single throws when there is none or
        /// more than one, so a missing entry fails the test.
        /// </summary>
        internal static string Entry(XDocument report, int slot, string kind, int i)
        {
            XElement result = report.Root.Elements("result").Single(r => (string)r.Attribute("instance") == slot.ToString());
            return result.Elements(kind).Single(e => (string)e.Attribute("i") == i.ToString()).Value;
        }

        internal static bool RunStateTest(Driver driver, SystemInfo recall)
        {
            // The counterfeit flags come from the program's own field, so an earlier
            // NonHPBatteryDetection call changes what the state test sees.
            return (bool)driver.Call("BatteryStateTest", driver.BatteryCount, driver.BatteryXmlData, driver.BatteryData, driver.BatteryInfo,
                true, true, new bool[3], driver["HPBatteryCounterfeit"], recall);
        }

        /// <summary>Sets (or with null removes) a BIOS setting in the WMI stand-in's machine.</summary>
        internal static void SetBiosSetting(Driver driver, string name, string value)
        {
            driver.Edit("wmi-data.xml", doc =>
            {
                // Only the class named HP_BIOSSetting is edited, and it must appear exactly once.
                XElement settings = doc.Descendants("class").Single(c => (string)c.Attribute("name") == "HP_BIOSSetting");
                // Removes every instance with any property whose value equals the name, so a
                // repeated call replaces the setting instead of adding a second one.
                settings.Elements("instance").Where(i => i.Elements("property").Any(p => p.Value == name)).Remove();
                if (value != null)
                {
                    // The new instance carries Name and Value properties.
                    settings.Add(new XElement("instance",
                        new XElement("property", new XAttribute("name", "Name"), name),
                        new XElement("property", new XAttribute("name", "Value"), value)));
                }
            });
        }

        [Fact]
        public void StateTestGivesVerdictsAndWritesBatteryXml()
        {
            using (Driver driver = new Driver())
            {
                string report = Path.Combine(driver.Dir, "battery.xml");
                driver.Options("-test=" + driver.Copy("data/batteries.xml"), "-log=" + report);
                driver.ReadBatteries(true);
                SystemInfo recall = new SystemInfo();
                recall.PrimaryBattery.RecallState = RecallStateEnum.NoRecall;
                recall.SecondaryBattery.RecallState = RecallStateEnum.NoRecall;

                // The test as a whole fails because battery 1 is worn.
                Assert.False(RunStateTest(driver, recall));

                // The log reports 0x30 in hex, while the report's result entry below shows the
                // same value in decimal, 48.
                Assert.Contains("Battery State Test Failed.  Battery 1 - Result 0x30", driver.Log);
                XDocument xml = XDocument.Load(report);
                // Battery 0 is sound, battery 1 worn (HpBLogic 0x30).
                Assert.Equal(new[] { "0", "48" }, new[] { Entry(xml, 0, "r", 6), Entry(xml, 1, "r", 6) });
                // Parameter entries 3, 2 and 17 of slot 0 are checked against the values taken
                // from its data.
                Assert.Equal(new[] { "3000", "4000", "5XDPA0CB3ABC1X" }, new[] { Entry(xml, 0, "p", 3), Entry(xml, 0, "p", 2), Entry(xml, 0, "p", 17) });
                Assert.Equal("5XDPB0CB3ABD2Y", Entry(xml, 1, "p", 17));
                // Warranty and calibration type from HpBwcDecode, the charge check, the BIOS
                // low-temperature flag, the recall state, health manager and care settings.
                Assert.Equal(new[] { "365", "2", "True", "False", "2", "2", "80" },
                    new[] { 2, 3, 10, 21, 23, 24, 25 }.Select(i => Entry(xml, 0, "v", i)));
                // Slot 1 is checked on three of the same value entries as slot 0.
                Assert.Equal(new[] { "1", "True", "2" }, new[] { 3, 21, 23 }.Select(i => Entry(xml, 1, "v", i)));
            }
        }

        [Fact]
        public void CpcSystemWithThreeSlotsJudgesOnlyBatteryZero()
        {
            using (Driver driver = new Driver())
            {
                // Only the Product property is changed, to 8375.
                driver.Edit("wmi-data.xml", doc => doc.Descendants("property").Single(p => (string)p.Attribute("name") == "Product").Value = "8375");
                driver.Options("-test=" + driver.Copy("data/batteries.xml"), "-log=" + Path.Combine(driver.Dir, "battery.xml"));
                driver.ReadBatteries(true);
                // Set after ReadBatteries, so the reads used the original count while the state
                // test sees three slots.
                driver["SystemBatterySupport"] = 3u;
                // Main's mark for a battery whose data is invalid; battery 1 is not state-tested here.
                Driver.SetMember(driver.BatteryData, 1, "TestResult", 0x90u);

                // Passes while slot 1 holds 0x90, and slot 2 is logged as unsupported.
                Assert.True(RunStateTest(driver, new SystemInfo()));
                Assert.Contains("State test is not supported on Battery Index: 2", driver.Log);
            }
        }

        [Fact]
        public void CounterfeitLabelFlagsItsSlotAndSkipsEveryVerdict()
        {
            using (Driver driver = new Driver())
            {
                string report = Path.Combine(driver.Dir, "battery.xml");
                string file = driver.Copy("data/batteries.xml");
                // The last CTLabel belongs to the second device, so only slot 1 should be flagged.
                driver.Edit("batteries.xml", doc => doc.Descendants().Where(e => e.Name.LocalName == "CTLabel").Last().Value = "X0123456789ABCDE");
                driver.Options("-test=" + file, "-log=" + report);

                // The program instance itself is passed as the method's argument.
                Assert.True((bool)driver.Call("NonHPBatteryDetection", driver.BT));
                Assert.Equal(new[] { false, true, false }, (bool[])driver["HPBatteryCounterfeit"]);

                driver.ReadBatteries(true);
                Assert.True(RunStateTest(driver, new SystemInfo()));
                XDocument xml = XDocument.Load(report);
                // Both slots get 255 as their result entry, and value entry 22 marks the flagged
                // slot with 1.
                Assert.Equal(new[] { "255", "255" }, new[] { Entry(xml, 0, "r", 6), Entry(xml, 1, "r", 6) });
                Assert.Equal(new[] { "0", "1" }, new[] { Entry(xml, 0, "v", 22), Entry(xml, 1, "v", 22) });
            }
        }

        [Fact]
        public void BiosSettingsReadForTheRawDump()
        {
            using (Driver driver = new Driver())
            {
                // Each single-element array is an output slot; the starting values differ from the
                // expected ones, so a successful read is visible.
                object[] health = { Enum.ToObject(typeof(Program).GetNestedType("BAT_HEALTH_MAN_OPTIONS", System.Reflection.BindingFlags.NonPublic), 3) };
                // The care value starts at 0 and the two extender values at -1.
                object[] care = { 0 }, abo = { -1 }, abos = { -1 };
                bool[] lowTemp = new bool[3];

                Assert.True((bool)driver.Call("GetBatteryHealthManager", health));
                Assert.True((bool)driver.Call("GetBatteryCareFunction", care));
                Assert.True((bool)driver.Call("GetAdaptiveBatteryExtender", abo));
                Assert.True((bool)driver.Call("GetAdaptiveBatteryExtenderStatus", abos));
                Assert.True((bool)driver.Call("GetBatteryLowTemp", lowTemp));

                Assert.Equal("BAT_MAX_HEALTH", health[0].ToString());
                Assert.Equal(new object[] { 80, 1, 1 }, new[] { care[0], abo[0], abos[0] });
                // The low-temperature flag is set only for slot 1.
                Assert.Equal(new[] { false, true, false }, lowTemp);
            }
        }

        /// <summary>
        /// The starred option is the one read: "*100;O" gives 100 and "*50" gives 50. "*OFF;D"
        /// returns false and writes -1, while a removed setting returns false and leaves the slot
        /// at 7.
        /// </summary>
        [Theory]
        [InlineData("BX *100;O", true, 100)]
        [InlineData("Battery Care Function *50", true, 50)]
        [InlineData("BX *OFF;D", false, -1)]
        [InlineData(null, false, 7)]
        public void BatteryCareFunctionReadsTheMarkedLimit(string setting, bool read, int care)
        {
            using (Driver driver = new Driver())
            {
                SetBiosSetting(driver, "Battery Care Function", setting);
                object[] args = { 7 };
                // The boxed bool returned is compared with the expected one.
                Assert.Equal(read, driver.Call("GetBatteryCareFunction", args));
                Assert.Equal(care, args[0]);
            }
        }

        [Fact]
        public void AdaptiveBatteryExtenderFallsBackToTheOptimizerName()
        {
            using (Driver driver = new Driver())
            {
                // With the extender setting removed, the value comes from the optimizer setting.
                SetBiosSetting(driver, "Adaptive Battery Extender", null);
                SetBiosSetting(driver, "Adaptive Battery Optimizer", "Enable,*Disable");
                object[] args = { -1 };
                Assert.True((bool)driver.Call("GetAdaptiveBatteryExtender", args));
                // With Disable starred, the value read is 0.
                Assert.Equal(0, args[0]);
            }
        }

        /// <summary>Raw SMBIOS tables: a type 1 structure with the given strings, then the end.</summary>
        private static string Smbios(params string[] type1Strings)
        {
            // The bytes are built in order and returned as one hex string.
            List<byte> data = new List<byte>();
            // With no strings, only the end structure is emitted.
            if (type1Strings.Length > 0)
            {
                data.AddRange(new byte[] { 1, 0x1B, 1, 0, 1, 2, 0, 0 });
                data.AddRange(new byte[16]);
                // The count of strings is placed in the fixed bytes.
                data.AddRange(new byte[] { 6, 0, (byte)type1Strings.Length });
                foreach (string s in type1Strings)
                {
                    data.AddRange(Encoding.ASCII.GetBytes(s));
                    data.Add(0);
                }
                // An extra zero byte follows the last string.
                data.Add(0);
            }
            data.AddRange(new byte[] { 127, 4, 2, 0, 0, 0 });
            // BitConverter gives uppercase hex pairs separated by dashes, and removing the dashes
            // turns bytes 1 and 0x1B into "011B".
            return BitConverter.ToString(data.ToArray()).Replace("-", "");
        }

        /// <summary>
        /// A null family builds tables without a system structure, and the expected family is then
        /// unknown.
        /// </summary>
        [Theory]
        [InlineData("103C_5336AN MellaDor Notebook", "HP_FAMILY_BUSINESS_NB")]
        [InlineData("103C_5335KV MellaDor Laptop", "HP_FAMILY_CONSUMER_NB")]
        [InlineData("103C_53307F MellaDor Desktop", "HP_FAMILY_MAX")]
        [InlineData(null, "HP_FAMILY_UNKNOWN")]
        public void SmbiosFamilyComesFromTheSystemStructure(string family, string expected)
        {
            using (Driver driver = new Driver())
            {
                // The system structure gets two strings, "MellaDor" and the family name.
                string tables = family == null ? Smbios() : Smbios("MellaDor", family);
                // The hex string replaces the SMBiosData property, which must appear exactly once.
                driver.Edit("wmi-data.xml", doc => doc.Descendants("property").Single(p => (string)p.Attribute("name") == "SMBiosData").Value = tables);
                Assert.Equal(expected, driver.Call("SmbiosGetHpFamilyID").ToString());
            }
        }

        /// <summary>
        /// Codes that are unmatched, too short or empty all map to PACK_SUPPLIER_MAX.
        /// </summary>
        [Theory]
        [InlineData("333-1C-4D-A", "PACK_SUPPLIER_SIMPLO")]
        [InlineData("333-A2", "PACK_SUPPLIER_COSMX")]
        [InlineData("33-9B", "PACK_SUPPLIER_SONY")]
        [InlineData("333-6C", "PACK_SUPPLIER_MAX")]
        [InlineData("333-D1", "PACK_SUPPLIER_MAX")]
        [InlineData("333-", "PACK_SUPPLIER_MAX")]
        [InlineData("33-", "PACK_SUPPLIER_MAX")]
        [InlineData("", "PACK_SUPPLIER_MAX")]
        public void PackSupplierComesFromTheManufacturerCode(string manufacturer, string supplier)
        {
            using (Driver driver = new Driver())
            {
                // The returned enum is compared by name.
                Assert.Equal(supplier, driver.Call("BatteryGetPackSupplier", manufacturer).ToString());
            }
        }

        /// <summary>
        /// Each row sets a manufacturer code, a serial with or without a date, and a cell voltage,
        /// then expects the low-voltage and deep-discharge flags; a serial without a date gives
        /// false for both.
        /// </summary>
        [Theory]
        [InlineData("333-2C", "X 2017/01/01", 1800, true, true)]
        [InlineData("333-2C", "X 2018/01/01", 1800, false, true)]
        [InlineData("333-1C", "X 2014/06/01", 1800, true, true)]
        [InlineData("333-1C", "X 2017/06/01", 1800, false, true)]
        [InlineData("333-9C", "X 2010/06/01", 1400, true, false)]
        [InlineData("333-9C", "X 2010/06/01", 3000, false, false)]
        [InlineData("333-DC", "X 2010/06/01", 1000, false, false)]
        [InlineData("333-2C", "NO DATE HERE", 1000, false, false)]
        public void CellVoltagesFlagDeepDischargeAndLowVoltage(string manufacturer, string serial, int cell, bool lowVoltage, bool deepDischarge)
        {
            using (Driver driver = new Driver())
            {
                // SetMember writes each changed struct back into its array, so the program
                // receives the new values.
                Driver.SetMember(driver.BatteryData, 0, "Manufacturer", manufacturer);
                Driver.SetMember(driver.BatteryData, 0, "SerialNumber", serial);
                // The voltage field is a ushort, so the int from the row is cast.
                Driver.SetMember(driver.BatteryInfo, 0, "CellVoltage1", (ushort)cell);
                driver.Call("BatteryCheckDeepDischargeAndLowVoltage", driver.BatteryData, driver.BatteryInfo, (byte)0);
                // Flags are read back from BatteryData in slot 0, where the call stores them.
                Assert.Equal(lowVoltage, Driver.Member(driver.BatteryData, 0, "LowVoltageDisable"));
                Assert.Equal(deepDischarge, Driver.Member(driver.BatteryData, 0, "DeepDischarge"));
            }
        }

        /// <summary>
        /// Rows cover two date orders that are accepted, an out-of-range month and a missing space
        /// before the date, which are both rejected.
        /// </summary>
        [Theory]
        [InlineData("ABC 2013/01/28", true)]
        [InlineData("ABC 01/28/2013", true)]
        [InlineData("ABC 2013/13/28", false)]
        [InlineData("ABC2013/01/28", false)]
        public void ManufactureDateComesFromTheSerialNumber(string serial, bool found)
        {
            using (Driver driver = new Driver())
            {
                // Slots 1 to 3 are the year, month and day outputs, starting at zero.
                object[] args = { serial, 0u, 0u, 0u };
                Assert.Equal(found, driver.Call("GetBatteryDateFromSerialNumber", args));
                // Skip(1) compares only the three outputs, which stay at zero when no date is
                // found.
                Assert.Equal(found ? new object[] { 2013u, 1u, 28u } : new object[] { 0u, 0u, 0u }, args.Skip(1));
            }
        }
    }
}
