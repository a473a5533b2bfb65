// Stand-in for the maker's CASL battery interface (Interop.hputilsLib.dll), a device that can't
// be had here. It answers the names BatteryTest uses through Get, Set and Execute, for batteries
// described in a data file laid out like a -test= file (casl-data.xml beside this assembly, or
// the file named by the CASL_STANDIN_DATA environment variable). A battery's charge follows the
// time it spends in a state: on every Get, Set and Execute, RemainingCapacity moves by the data's
// CapacityRate (mAh per second) times the seconds since it was last brought up to date, up under
// forced charge, down under forced discharge (or in normal state with the AC side disabled),
// between 0 and LastFullChargeCapacity.
// Failures are thrown as COM errors whose HRESULT is 0x80000000 | the CASL return code.
// State is shared by all instances, and starts over when the data file changes.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace hputilsLib
{
    public class CaslCommandClass
    {
        public const string DataFileVariable = "CASL_STANDIN_DATA";

        private const int e_BIOS_BATTERY_NOT_PRESENT = 52;
        private const int e_INVALID_PARAMETER = 4096 + 6;
        private const int e_NOT_SUPPORTED = 4096 + 19;
        private const byte Normal = 0x00;
        private const byte ForcedCharge = 0x01;
        private const byte ForcedDischarge = 0x02;
        private const byte NotPresent = 0xFF;
        private const byte AcSide = 99;

        private static readonly object Sync = new object();
        private static string LoadedFile;
        private static DateTime LoadedTime;
        private static XmlDocument[] Batteries;
        private static byte[] ChargeState;
        private static byte AcState;
        private static uint SmartAdapterStatus;
        private static double CapacityRate;
        private static double[] Capacity;
        private static DateTime Updated;

        public void Get(string bstrCommandName, out object pVarOut)
        {
            lock (Sync)
            {
                Load();
                Advance();
                switch (bstrCommandName)
                {
                    case "Casl.Version":
                        pVarOut = typeof(CaslCommandClass).Assembly.GetName().Version.ToString();
                        return;
                    case "Casl.FileVersion":
                        pVarOut = FileVersionInfo.GetVersionInfo(typeof(CaslCommandClass).Assembly.Location).FileVersion;
                        return;
                    case "SmartAdapter.Status":
                        pVarOut = SmartAdapterStatus;
                        return;
                    case "Battery.Info.Supported":
                        pVarOut = true;
                        return;
                    case "Diags.BatteryChargeControlOverride":
                    case "Diags.BatteryChargeControl":
                        // One byte per battery, battery 0 in the lowest byte.
                        uint status = 0;
                        for (int i = ChargeState.Length - 1; i >= 0; i--)
                        {
                            status = (status << 8) | ChargeState[i];
                        }
                        pVarOut = status;
                        return;
                }
                throw Failure(e_NOT_SUPPORTED, bstrCommandName);
            }
        }

        public void Set(string bstrCommandName, object var)
        {
            lock (Sync)
            {
                Load();
                Advance();
                if (bstrCommandName != "Diags.BatteryChargeControlOverride" && bstrCommandName != "Diags.BatteryChargeControl")
                {
                    throw Failure(e_NOT_SUPPORTED, bstrCommandName);
                }
                if (!(var is uint))
                {
                    throw Failure(e_INVALID_PARAMETER, bstrCommandName);
                }
                // Battery index in byte 0, command in byte 1; index 99 is the AC side.
                uint input = (uint)var;
                byte index = (byte)(input & 0xFF);
                byte command = (byte)((input >> 8) & 0xFF);
                if (index == AcSide)
                {
                    AcState = command;
                    return;
                }
                if (index >= ChargeState.Length || Batteries[index] == null)
                {
                    throw Failure(e_BIOS_BATTERY_NOT_PRESENT, bstrCommandName);
                }
                ChargeState[index] = command;
            }
        }

        public void Execute(string CommandName, object var, out object pVar)
        {
            lock (Sync)
            {
                Load();
                Advance();
                if (CommandName != "Battery.Info")
                {
                    throw Failure(e_NOT_SUPPORTED, CommandName);
                }
                if (!(var is byte))
                {
                    throw Failure(e_INVALID_PARAMETER, CommandName);
                }
                byte index = (byte)var;
                if (index >= Batteries.Length || Batteries[index] == null)
                {
                    throw Failure(e_BIOS_BATTERY_NOT_PRESENT, CommandName);
                }

                pVar = Batteries[index].OuterXml;
            }
        }

        /// <summary>
        /// Moves each battery's RemainingCapacity by CapacityRate for the seconds since the last
        /// update, in the charge state it has held since then.
        /// </summary>
        private static void Advance()
        {
            DateTime now = DateTime.UtcNow;
            double change = CapacityRate * (now - Updated).TotalSeconds;
            Updated = now;
            for (int i = 0; i < Batteries.Length; i++)
            {
                if (Batteries[i] == null)
                {
                    continue;
                }
                int full = Convert.ToInt32(Batteries[i].GetElementsByTagName("LastFullChargeCapacity")[0].InnerText);
                if (ChargeState[i] == ForcedCharge)
                {
                    Capacity[i] = Math.Min(Capacity[i] + change, full);
                }
                else if (ChargeState[i] == ForcedDischarge || (ChargeState[i] == Normal && AcState == ForcedDischarge))
                {
                    Capacity[i] = Math.Max(Capacity[i] - change, 0);
                }
                Batteries[i].GetElementsByTagName("RemainingCapacity")[0].InnerText = ((int)Capacity[i]).ToString();
            }
        }

        private static COMException Failure(int returnCode, string commandName)
        {
            return new COMException(commandName + " failed with code " + returnCode, unchecked((int)(0x80000000 | (uint)returnCode)));
        }

        /// <summary>
        /// Reads the data file when it is new or has changed: device instances 1 to 3 are
        /// batteries 0 to 2, each holding its Battery.Info XML.
        /// </summary>
        private static void Load()
        {
            string file = Environment.GetEnvironmentVariable(DataFileVariable);
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(CaslCommandClass).Assembly.Location), "casl-data.xml");
            }
            if (file == LoadedFile && File.GetLastWriteTimeUtc(file) == LoadedTime)
            {
                return;
            }

            XmlDocument data = new XmlDocument();
            data.Load(file);
            Batteries = new XmlDocument[3];
            Capacity = new double[3];
            Updated = DateTime.UtcNow;
            ChargeState = new byte[] { NotPresent, NotPresent, NotPresent };
            AcState = Normal;
            foreach (XmlElement device in data.GetElementsByTagName("device"))
            {
                int index = Convert.ToInt32(device.GetAttribute("instance")) - 1;
                if (index >= 0 && index < Batteries.Length)
                {
                    Batteries[index] = new XmlDocument();
                    Batteries[index].LoadXml(device.InnerXml);
                    ChargeState[index] = Normal;
                    Capacity[index] = Convert.ToDouble(Batteries[index].GetElementsByTagName("RemainingCapacity")[0].InnerText, CultureInfo.InvariantCulture);
                }
            }
            SmartAdapterStatus = Convert.ToUInt32(data.GetElementsByTagName("SmartAdapterStatus")[0].InnerText);
            CapacityRate = Convert.ToDouble(data.GetElementsByTagName("CapacityRate")[0].InnerText, CultureInfo.InvariantCulture);
            LoadedFile = file;
            LoadedTime = File.GetLastWriteTimeUtc(file);
        }
    }
}
