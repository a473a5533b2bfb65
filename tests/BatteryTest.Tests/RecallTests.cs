/*
 * Runs the recall detection in test mode, with CT labels taken from CTLabelTestData.xml and, when
 * asked, a local RecallServer listening on the port from the program's config. It checks the
 * recall states, the URL and end date, and how they reach battery.xml through the state test. It
 * also checks the board and serial gates in front of the lookup, and which certificate and
 * policy-error combinations pass validation.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Detect_EMUBatteryRecallv2;
using IXVEVO.BRCU;
using RecallService;
using Xunit;

namespace BatteryTest.Tests
{
    public class RecallTests
    {
        /// <summary>
        /// Must match the detection's status text exactly.
        /// </summary>
        private const string NotAvailable = "Web service is not available , please check back later";

        /// <summary>The port of RecallServiceUrl in BatteryTest.exe.config.</summary>
        private static int ServicePort()
        {
            // Opening the configuration by the program's assembly path reads that program's
            // .config file.
            Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(Program).Assembly.Location);
            // Only the port is used; the local server listens on it.
            return new Uri(config.AppSettings.Settings["RecallServiceUrl"].Value).Port;
        }

        /// <summary>-testmode with one recalled and one sound CT label in CTLabelTestData.xml.</summary>
        private static SystemInfo DetectInTestMode(Driver driver, bool serviceRunning)
        {
            // Written into the working directory, where test mode looks for it by name.
            new XDocument(new XElement("CTLabelTestData",
                new XElement("PrimaryCTLabel", "6BZLU0AB3A7RKQ"), new XElement("PrimarySerialNumber", "01ZQK 2019/05/14"),
                new XElement("SecondaryCTLabel", "5XDPB0CB3ABD2Y"), new XElement("SecondarySerialNumber", "07RRT 2020/11/02")))
                .Save(Path.Combine(driver.Dir, "CTLabelTestData.xml"));
            driver.Options("-testmode", "-test=" + driver.Copy("data/batteries.xml"), "-log=" + Path.Combine(driver.Dir, "battery.xml"));
            SystemInfo sysInfo = new SystemInfo();
            // A using statement on null skips disposal, so no server runs when serviceRunning is
            // false, and a started server is stopped once detection returns.
            using (serviceRunning ? RecallServer.Start(ServicePort(), driver.Copy("recall-data.xml")) : null)
            {
                // runDetection fills sysInfo through the ref parameter.
                new EBR2_DET().runDetection(ref sysInfo);
            }
            return sysInfo;
        }

        [Fact]
        public void RecallFoundReachesBatteryXml()
        {
            using (Driver driver = new Driver())
            {
                SystemInfo sysInfo = DetectInTestMode(driver, true);

                Assert.Equal(RecallStateEnum.Recall, sysInfo.PrimaryBattery.RecallState);
                Assert.Equal("https://batteryprogram.example/order?ct=6BZLU0AB3A7RKQ", sysInfo.PrimaryBattery.OrderReplacementURL);
                Assert.Equal(new DateTime(2027, 6, 30), sysInfo.PrimaryBattery.ProgramEndDate);
                Assert.Equal(RecallStateEnum.NoRecall, sysInfo.SecondaryBattery.RecallState);

                // The batteries are read after detection, and the same sysInfo is then passed to
                // the state test.
                driver.ReadBatteries(true);
                Assert.True(StateTestTests.RunStateTest(driver, sysInfo));
                XDocument xml = XDocument.Load(Path.Combine(driver.Dir, "battery.xml"));
                // Value entry 23 holds each slot's recall state as written to the report.
                Assert.Equal(new[] { "1", "2" }, new[] { StateTestTests.Entry(xml, 0, "v", 23), StateTestTests.Entry(xml, 1, "v", 23) });
                // The recalled primary battery's result entry is 255.
                Assert.Equal("255", StateTestTests.Entry(xml, 0, "r", 6));
            }
        }

        [Fact]
        public void ServiceDownLeavesBothBatteriesNotAvailable()
        {
            using (Driver driver = new Driver())
            {
                SystemInfo sysInfo = DetectInTestMode(driver, false);

                // WebxStatus carries the not-available message when no server answers.
                Assert.Equal(NotAvailable, sysInfo.WebxStatus);
                Assert.Equal(RecallStateEnum.NotAvailable, sysInfo.PrimaryBattery.RecallState);
                Assert.Equal(RecallStateEnum.NotAvailable, sysInfo.SecondaryBattery.RecallState);
                Assert.Contains(NotAvailable, driver.Log);
            }
        }

        /// <summary>
        /// Only the first row reaches the lookup; the others differ by one serial digit, by a
        /// serial cut to three characters, or by board.
        /// </summary>
        [Theory]
        [InlineData("8470", "5CD8441XYZ", RecallStateEnum.Unknown)]
        [InlineData("8470", "5CD8451XYZ", RecallStateEnum.NoRecall)]
        [InlineData("8470", "5CD", RecallStateEnum.NoRecall)]
        [InlineData("1234", "5CD8431XYZ", RecallStateEnum.NoRecall)]
        public void SystemIdAndSerialGatesDecideTheLookup(string board, string serial, RecallStateEnum state)
        {
            using (Driver driver = new Driver())
            {
                // The first instance of the first class in the first namespace holds the Product
                // property that is edited.
                driver.Edit("wmi-data.xml", doc => doc.Root.Element("namespace").Element("class").Element("instance").Elements("property")
                    .Single(p => (string)p.Attribute("name") == "Product").Value = board);
                StateTestTests.SetBiosSetting(driver, "Serial Number", serial);
                SystemInfo sysInfo = new SystemInfo();

                new EBR2_DET().runDetection(ref sysInfo);

                // Past both gates the batteries are looked up; no CASL answers here, so none is read.
                Assert.Equal(state, sysInfo.PrimaryBattery.RecallState);
                Assert.Equal(state, sysInfo.SecondaryBattery.RecallState);
                // The start-of-lookup line is logged only when both gates are passed.
                Assert.Equal(state == RecallStateEnum.Unknown, driver.Log.Contains("Starting Detect Batteries and Check Status:"));
            }
        }

        [Fact]
        public void ServerCertificateMustBeListedWithACleanChain()
        {
            using (Driver driver = new Driver())
            {
                // Only ValidateSSLCertificate is called; it is given certificates from the data
                // files.
                ServerCertificateValidationScope scope = new ServerCertificateValidationScope();
                X509Certificate2 listed = new X509Certificate2(driver.Copy("data/listed.cer"));
                X509Certificate2 unlisted = new X509Certificate2(driver.Copy("data/unlisted.cer"));
                X509Chain chain = new X509Chain();
                // The chain is built from the listed certificate and is passed only in the
                // chain-error case.
                chain.Build(listed);

                // Only the listed certificate with no policy errors passes; every other
                // combination is refused.
                Assert.True(scope.ValidateSSLCertificate(null, listed, null, SslPolicyErrors.None));
                Assert.False(scope.ValidateSSLCertificate(null, unlisted, null, SslPolicyErrors.None));
                Assert.False(scope.ValidateSSLCertificate(null, listed, chain, SslPolicyErrors.RemoteCertificateChainErrors));
                Assert.False(scope.ValidateSSLCertificate(null, listed, null, SslPolicyErrors.RemoteCertificateNameMismatch));
                Assert.False(scope.ValidateSSLCertificate(null, listed, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            }
        }
    }
}
