/*
 * Checks that command-line parsing fills the program's private fields that the tests read, that
 * the state test is the default and an empty number throws, and that a test file with a third
 * device fills battery slot 2.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BatteryTest.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void OptionsFillWhatTheTestsRead()
        {
            using (Driver driver = new Driver())
            {
                // The cycles value has a stray quote before the digit, yet the field is still
                // expected to read 2.
                driver.Options("-subtest=chargetest", "-log=" + driver.Dir + "/Report.xml", "-debuglog=" + driver.Dir + "/run.log",
                    "-batteryindex=1", "-cycles=\"2", "-upperchargelevel=85", "-lowerchargelevel=15", "-upperparklevel=55",
                    "-fullchargereset=90", "-chargetimeout=600", "-failcyclecount=800", "-testmode");

                Assert.True((bool)driver["ChargeTest"]);
                Assert.False((bool)driver["StateTest"]);
                Assert.Equal(driver.Dir + "/Report.xml", driver["BatteryXMLDirectory"]);
                Assert.Equal(driver.Dir + "/run.log", Program.DebugLogDirectory);
                // The battery index is stored as a byte.
                Assert.Equal((byte)1, driver["User_Select_BatteryIndex"]);
                // The values are compared in order against the fields named in the list.
                Assert.Equal(new uint[] { 2, 85, 15, 55, 90, 600, 800 },
                    new[] { "ChargeTest_CycleCount", "ChargeTest_UpperChargeLevel", "ChargeTest_LowerChargeLevel", "ChargeTest_UpperParkValue",
                        "ChargeTest_FullChargeReset", "ChargeTest_ChargeTimeout", "ChargeTest_FailCycleCount" }.Select(f => (uint)driver[f]));
                Assert.True(Program.TestModeInput);
            }
        }

        [Fact]
        public void StateTestIsTheDefaultAndANumberIsRequired()
        {
            using (Driver driver = new Driver())
            {
                // With no options at all, the state test is selected.
                driver.Options();
                Assert.True((bool)driver["StateTest"]);
                // Driver.Invoke unwraps the reflection exception, so the parser's own
                // ArgumentOutOfRangeException reaches Assert.Throws.
                Assert.Throws<ArgumentOutOfRangeException>(() => driver.Options("-cycles="));
            }
        }

        [Fact]
        public void TestFileWithAThirdBatteryFillsItsSlot()
        {
            using (Driver driver = new Driver())
            {
                string file = driver.Copy("data/batteries.xml");
                driver.Edit("batteries.xml", doc =>
                {
                    // The XElement copy constructor copies the first device deeply, and the copy
                    // is then given instance 3.
                    XElement third = new XElement(doc.Root.Elements("device").First());
                    third.SetAttributeValue("instance", "3");
                    doc.Root.Add(third);
                });

                driver.Options("-test=" + file);

                // Slot index 2 is the third battery.
                object[] args = { (byte)2, null };
                Assert.Equal(0u, driver.Call("GetBatteryInfo", args));
                // The third battery carries the first device's CT label because it was copied from
                // that device.
                Assert.Contains("5XDPA0CB3ABC1X", (string)args[1]);
            }
        }
    }
}
