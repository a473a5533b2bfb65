/*
 * Invokes the private static Main with no arguments and expects it to return 1 after logging that
 * a support DLL is unsigned.
 */
using System.Reflection;
using Xunit;

namespace BatteryTest.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainStopsAtTheSupportDllSignatureCheck()
        {
            using (Driver driver = new Driver())
            {
                MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                // Invoke returns the boxed exit code of Main.
                Assert.Equal(1, main.Invoke(null, new object[] { new string[0] }));
                Assert.Contains("One or more support DLL is not signed.", driver.Log);
            }
        }
    }
}
