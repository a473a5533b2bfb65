using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatteryTest.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainStopsAtTheSupportDllSignatureCheck()
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(1, main.Invoke(null, new object[] { new string[0] }));
        }
    }
}
