/*
 * Drives the program's AC adapter, charge, calibration, percentage-count and battery-info routines
 * through a fresh Driver per test, which is disposed at the end of each. Tests follow the order
 * that the calls need: edit the copied casl-data.xml, parse command-line options, LoadCasl,
 * ReadBatteries, and only then call the routine under test. Verdicts come from return values, the
 * debug log, a registry read, the charge log file and private fields. One test swaps the CASL
 * object and its Execute method for FailingCasl, so that reading battery info throws a
 * COMException carrying a chosen code.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace BatteryTest.Tests
{
    public class ChargeTests
    {
        /// <summary>
        /// Status 1 is expected to pass with the meets-requirement message, and status 3 to fail
        /// with the too-small message.
        /// </summary>
        [Theory]
        [InlineData(1, true, "The Smart Adapter power rating meets system requirement.")]
        [InlineData(3, false, "AC Adapter power rating too small.")]
        public void AcAdapterTestJudgesTheSmartAdapterStatus(int status, bool passes, string message)
        {
            using (Driver driver = new Driver())
            {
                // The value is written into the copied CASL data before LoadCasl, so the loaded
                // CASL object sees the tested status.
                driver.Edit("casl-data.xml", doc => doc.Root.Element("SmartAdapterStatus").Value = status.ToString());
                // -test points at a copy of batteries.xml in the working directory, not at the
                // file in the output folder.
                driver.Options("-subtest=acadapter", "-test=" + driver.Copy("data/batteries.xml"));
                driver.LoadCasl();

                // Call returns a boxed object, so this compares the boxed result with the expected
                // bool.
                Assert.Equal(passes, driver.Call("AC_AdapterTest"));
                Assert.Contains(message, driver.Log);
            }
        }

        [Fact]
        public void ChargeTestWithDefaultLevelsChargesDrainsAndParks()
        {
            using (Driver driver = new Driver())
            {
                // Under MONO_IOMAP, C:\BatteryCharge.log is C:/BatteryCharge.log in the working directory.
                Directory.CreateDirectory(Path.Combine(driver.Dir, "C:"));
                // CapacityRate is raised in the CASL data before loading; the expected verdict
                // depends on it.
                driver.Edit("casl-data.xml", doc => doc.Root.Element("CapacityRate").Value = "150");
                driver.Options("-subtest=chargetest");
                driver.LoadCasl();
                // AC is reported on, so ReadBatteries also fills ChargeControlSupported.
                driver.ReadBatteries(true);

                // The call returns true only when the whole run completes; the assertions after it
                // check where the run stopped.
                Assert.True((bool)driver.Call("BatteryChargeTest", (byte)0, true, driver.BatteryCount, driver.BatteryXmlData, driver.BatteryData, driver.BatteryInfo));

                // The third element is the output slot; reflection copies ref and out results back
                // into this array, so state[2] holds the registry value after the call.
                object[] state = { "HPBatteryTest", "State", null };
                driver.Call("ReadRegistryKey", state);
                // CurrentState is a private field read through Driver's indexer; its enum value is
                // compared by name.
                Assert.Equal("ParkingState", driver["CurrentState"].ToString());
                // Convert.ToUInt32 accepts whichever numeric type the registry value comes back
                // as.
                Assert.Equal(3u, Convert.ToUInt32(state[2]));
                // The log is looked up in the C: folder created above, inside the working
                // directory.
                string chargeLog = File.ReadAllText(Path.Combine(driver.Dir, "C:", "BatteryCharge.log"));
                Assert.Contains("<TestState>ChargingState</TestState>", chargeLog);
                Assert.Contains("<TestState>DischargingState</TestState>", chargeLog);
                // Each of the three states must have been logged at least once.
                Assert.Contains("<TestState>ParkingState</TestState>", chargeLog);
            }
        }

        [Fact]
        public void CalibrationWithoutAcFailsBeforeAnyChargeChange()
        {
            using (Driver driver = new Driver())
            {
                // No options and no edits, so every setting keeps its default.
                driver.LoadCasl();
                // With AC reported off, ReadBatteries leaves ChargeControlSupported at 0.
                driver.ReadBatteries(false);

                // The second argument is false here, unlike the passing calibration call below.
                Assert.False((bool)driver.Call("BatteryCalibrationTest", (byte)0, false, driver.BatteryXmlData, driver.BatteryData, driver.BatteryInfo));
                Assert.Contains("CalibrationTest requires AC Power.", driver.Log);
                // The failure must come before any charge-control change is logged.
                Assert.DoesNotContain("Charge control change", driver.Log);
            }
        }

        [Fact]
        public void CalibrationOfAFullType1BatteryDischargesAndPasses()
        {
            using (Driver driver = new Driver())
            {
                // The battery starts full: the charge loop reads AC through SystemInformation.PowerStatus, which Mono lacks.
                driver.Edit("casl-data.xml", doc =>
                {
                    doc.Root.Element("CapacityRate").Value = "150";
                    // The first element named RemainingCapacity is matched by local name, so any
                    // XML namespace is ignored.
                    doc.Descendants().First(e => e.Name.LocalName == "RemainingCapacity").Value = "4000";
                });
                driver.Options("-subtest=calibration", "-batteryindex=0");
                driver.LoadCasl();
                driver.ReadBatteries(true);

                Assert.True((bool)driver.Call("BatteryCalibrationTest", (byte)0, true, driver.BatteryXmlData, driver.BatteryData, driver.BatteryInfo));
                // The expected text contains a full-width colon and must match the log character
                // for character.
                Assert.Contains("Battery Calibration Type ： 1.", driver.Log);
                Assert.Contains("Update Percentage : 100", driver.Log);
                Assert.Contains("Calibration: Battery0Calibration Completed", driver.Log);
            }
        }

        [Fact]
        public async Task CalibrationChargeThatRisesThenStallsTimesOut()
        {
            using (Driver driver = new Driver())
            {
                // -debug makes the program print progress to the console, which the test watches
                // below.
                driver.Options("-subtest=calibration", "-batteryindex=0", "-debug", "-test=" + driver.Copy("data/batteries.xml"));
                driver.LoadCasl();
                driver.ReadBatteries(true);
                // The timeout is set after option parsing, so it overrides whatever Options
                // stored.
                driver["CalibrationTest_ChargeTimeout"] = 20u;
                // The console shows where the run is without sharing the debug log while it is written.
                TextWriter console = Console.Out;
                // The output is captured in memory so the test can poll it while the run writes to
                // it.
                StringWriter output = new StringWriter();
                // TextWriter.Synchronized locks on the wrapper itself, so the lock(shown) in the
                // polling loop keeps reads and writes apart.
                TextWriter shown = TextWriter.Synchronized(output);
                Console.SetOut(shown);
                try
                {
                    // The calibration runs on a pool thread so that the test can change the
                    // battery XML while the run is in progress.
                    Task<object> run = Task.Run(() => driver.Call("BatteryCalibrationTest", (byte)0, true, driver.BatteryXmlData, driver.BatteryData, driver.BatteryInfo));

                    // The charge rises from 75% once the charge loop has begun, then stalls below full.
                    SpinWait.SpinUntil(() => { lock (shown) { return output.ToString().Contains("Charging Battery to UpperChargeValue."); } }, 60000);
                    ((XmlDocument[])driver["TestBatteryXmlData"])[0].GetElementsByTagName("RemainingCapacity")[0].InnerText = "3900";

                    // WhenAny returns run only if it finishes within 150000 ms; otherwise
                    // Assert.Same fails instead of the test hanging.
                    Assert.Same(run, await Task.WhenAny(run, Task.Delay(150000)));
                    // The boxed result is unwrapped after the run has finished; the call must
                    // report failure.
                    Assert.False((bool)await run);
                }
                finally
                {
                    // The console is restored even when an assertion fails, so later tests are
                    // unaffected.
                    Console.SetOut(console);
                }
                Assert.Contains("Battery Calibration Charge Timeout.", driver.Log);
            }
        }

        [Theory]
        [InlineData(0, 95u, 2u, 175u)]
        [InlineData(1, 60u, 2u, 170u)]
        [InlineData(2, 70u, 1u, 140u)]
        [InlineData(2, 70u, 0u, 20u)]
        [InlineData(3, 40u, 1u, 0u)]
        public void PercentageCountCoversEveryLegLeft(byte state, uint level, uint cycles, uint expected)
        {
            using (Driver driver = new Driver())
            {
                driver.Options("-upperchargelevel=80", "-lowerchargelevel=20", "-upperparklevel=50", "-fullchargereset=75");
                // Enum.ToObject turns the byte into the private nested enum, because
                // MethodInfo.Invoke will not convert a byte to an enum parameter.
                object testState = Enum.ToObject(typeof(Program).GetNestedType("ChargeTestStates", System.Reflection.BindingFlags.NonPublic), state);
                Assert.Equal(expected, driver.Call("CalculatePercentageCount", testState, level, cycles));
            }
        }

        /// <summary>A CASL whose Battery.Info fails with the CASL return code in Code.</summary>
        public class FailingCasl
        {
            /// <summary>
            /// Static, so the test can set the code before the driver's reflected call reaches
            /// Execute on this instance.
            /// </summary>
            public static int Code;

            /// <summary>
            /// Has the same name and parameters as the CASL Execute that the program invokes
            /// through its CASL_Execute field; pVar is never set because the method always throws.
            /// </summary>
            public void Execute(string CommandName, object var, out object pVar)
            {
                // The code gets the top bit set to form the HRESULT, for example 52 becomes
                // 0x80000034, and unchecked is needed because that exceeds int.MaxValue.
                throw new COMException("Battery.Info failed", unchecked((int)(0x80000000 | (uint)Code)));
            }
        }

        /// <summary>
        /// Pairs of CASL codes share a result: 52 and 6 both give 96, and 4101 and 13 both give 97.
        /// </summary>
        [Theory]
        [InlineData(52, 96u)]
        [InlineData(6, 96u)]
        [InlineData(54, 98u)]
        [InlineData(55, 99u)]
        [InlineData(4101, 97u)]
        [InlineData(13, 97u)]
        public void BatteryInfoFailuresMapToErrorCodes(int caslCode, uint expected)
        {
            using (Driver driver = new Driver())
            {
                FailingCasl.Code = caslCode;
                // Replacing both the object and the method makes every CASL Execute call land in
                // FailingCasl.
                driver["CASL_ClassObject"] = new FailingCasl();
                driver["CASL_Execute"] = typeof(FailingCasl).GetMethod("Execute");
                // args[1] is the output slot for the battery XML; the test expects it to stay null
                // after the failure.
                object[] args = { (byte)0, null };
                Assert.Equal(expected, driver.Call("GetBatteryInfo", args));
                Assert.Null(args[1]);
            }
        }
    }
}
