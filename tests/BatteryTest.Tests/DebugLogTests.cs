/*
 * Checks that -debuglog sends timestamped lines to a named file or into Debug.log inside a named
 * folder, and that -debug echoes to the console.
 */
using System.IO;
using Xunit;

namespace BatteryTest.Tests
{
    public class DebugLogTests
    {
        [Fact]
        public void DebugLogAppendsTimestampedLinesToTheFileOrFolder()
        {
            using (Driver driver = new Driver())
            {
                string file = Path.Combine(driver.Dir, "run.log");
                string folder = Path.Combine(driver.Dir, "logs");
                // One driver parses options twice, and each WriteDebugLogs call goes to the target
                // set by the most recent parse.
                foreach (string target in new[] { file, folder })
                {
                    driver.Options("-debuglog=" + target);
                    driver.BT.WriteDebugLogs("checked");
                }

                // The folder target is checked through the Debug.log file the program created
                // inside it.
                foreach (string log in new[] { file, Path.Combine(folder, "Debug.log") })
                {
                    string[] lines = File.ReadAllLines(log);
                    // The first line of each log is a timestamped dashed separator, and the last
                    // line holds the message.
                    Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d-\d\d-\d\d --------------------------------------$", lines[0]);
                    Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d-\d\d-\d\d checked$", lines[lines.Length - 1]);
                }
            }
        }

        [Fact]
        public void DebugOptionPrintsToTheConsole()
        {
            using (Driver driver = new Driver())
            using (StringWriter console = new StringWriter())
            {
                TextWriter previous = System.Console.Out;
                // Console output is captured only while the options are parsed, and the finally
                // block always restores the previous writer.
                System.Console.SetOut(console);
                try
                {
                    // Parsing -debug alone is enough to print the start message.
                    driver.Options("-debug");
                }
                finally
                {
                    System.Console.SetOut(previous);
                }
                Assert.Contains("Battery Test Started", console.ToString());
            }
        }
    }
}
