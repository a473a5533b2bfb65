/*
 * Holds one Program instance and a private temporary working directory per test, and points the
 * program's static debug-log path and the two data environment variables at copies inside that
 * directory. These settings are process-wide, so the constructor sets them and Dispose resets
 * them. Tests then edit data files, parse options, load CASL and read batteries before calling
 * into the program. Private methods and fields are reached by name through reflection, and the
 * nested struct arrays are edited by copy and write-back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using System.Xml.Linq;

namespace BatteryTest.Tests
{
    /// <summary>
    /// Creates Program and drives its members as Main does (private members by reflection), in a
    /// fresh working directory with its own debug log, and with the stand-ins' data files copied
    /// there so that a test can change them.
    /// </summary>
    internal sealed class Driver : IDisposable
    {
        /// <summary>
        /// Includes static members, so Call and the indexer also reach static methods and fields.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The test output folder, which holds the data files and the interop assembly.
        /// </summary>
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Captured at field initialisation, before the constructor changes the working directory.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public readonly Program BT = new Program();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every driver gets its own folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "batterytest-" + Guid.NewGuid().ToString("N"));
        public XmlDocument[] BatteryXmlData = new XmlDocument[3];
        /// <summary>
        /// Arrays of the program's nested struct types, three elements each, matching the three
        /// battery slots.
        /// </summary>
        public Array BatteryData = NewArray("BatteryData");
        public Array BatteryInfo = NewArray("BatteryInfo");
        /// <summary>
        /// Set by ReadBatteries to the number of slots that were read successfully.
        /// </summary>
        public ushort BatteryCount;

        public Driver()
        {
            // The folder must exist before it becomes the working directory and before Copy writes
            // into it.
            Directory.CreateDirectory(Dir);
            // Relative paths that the program writes, such as the charge log, land in this folder.
            Environment.CurrentDirectory = Dir;
            Program.DebugLogDirectory = Path.Combine(Dir, "debug.log");
            Program.TestModeInput = false;
            Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", Copy("wmi-data.xml"));
            Environment.SetEnvironmentVariable("CASL_STANDIN_DATA", Copy("casl-data.xml"));
        }

        public string Log
        {
            // An empty string when nothing was logged, so Contains assertions fail instead of
            // throwing FileNotFoundException.
            get { return File.Exists(Program.DebugLogDirectory) ? File.ReadAllText(Program.DebugLogDirectory) : ""; }
        }

        public static Array NewArray(string structName)
        {
            // Elements start as default values of the nested struct type.
            return Array.CreateInstance(typeof(Program).GetNestedType(structName, BindingFlags.Public | BindingFlags.NonPublic), 3);
        }

        /// <summary>Copies a data file from the test output into the working directory.</summary>
        public string Copy(string name)
        {
            // Only the file name is kept, so a copy of "data/batteries.xml" becomes
            // Dir/batteries.xml, which is the name Edit then expects.
            string path = Path.Combine(Dir, Path.GetFileName(name));
            File.Copy(Path.Combine(BinDir, name), path, true);
            return path;
        }

        /// <summary>Changes a data file in the working directory.</summary>
        public void Edit(string name, Action<XDocument> change)
        {
            // The name is relative to the working directory, so it must be a file that Copy
            // already placed there.
            string path = Path.Combine(Dir, name);
            XDocument doc = XDocument.Load(path);
            change(doc);
            doc.Save(path);
        }

        public object Call(string name, params object[] args)
        {
            return Invoke(BT, name, args);
        }

        public static object Invoke(object target, string name, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(name, Members).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the inner exception with its original stack, so Assert.Throws sees, for
                // example, ArgumentOutOfRangeException rather than TargetInvocationException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                // Never reached, because Throw always throws; it lets the catch block end without
                // returning a value.
                throw;
            }
        }

        public object this[string field]
        {
            get { return typeof(Program).GetField(field, Members).GetValue(BT); }
            // An int assigned to an enum field is converted first, so callers can write 0 to such
            // a field.
            set { FieldInfo f = typeof(Program).GetField(field, Members); f.SetValue(BT, value is int && f.FieldType.IsEnum ? Enum.ToObject(f.FieldType, value) : value); }
        }

        public static object Member(Array structs, int index, string field)
        {
            // GetValue returns a boxed copy of the struct element.
            object item = structs.GetValue(index);
            // Finds public fields only, because GetField is called without binding flags.
            return item.GetType().GetField(field).GetValue(item);
        }

        public static void SetMember(Array structs, int index, string field, object value)
        {
            object item = structs.GetValue(index);
            // The change lands in the boxed copy, not in the array.
            item.GetType().GetField(field).SetValue(item, value);
            // Writing the box back is what stores the change; without it the edit would be lost.
            structs.SetValue(item, index);
        }

        /// <summary>Loads CASL from the stand-in assembly as Main does.</summary>
        public void LoadCasl()
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(BinDir, "Interop.hputilsLib.dll"));
            // With throwOnError false, a missing type yields null, and CreateInstance then throws
            // ArgumentNullException.
            Type caslCommandClass = assembly.GetType("hputilsLib.CaslCommandClass", false);
            this["CASL_ClassObject"] = Activator.CreateInstance(caslCommandClass);
            this["CASL_Get"] = caslCommandClass.GetMethod("Get");
            this["CASL_Set"] = caslCommandClass.GetMethod("Set");
            this["CASL_Execute"] = caslCommandClass.GetMethod("Execute");
        }

        /// <summary>
        /// Main's steps before a test: battery count, each battery read and parsed (a slot that
        /// was read counts as present), and charge control when AC is on.
        /// </summary>
        public void ReadBatteries(bool acPowerOn)
        {
            // The supported count bounds the read loop below.
            this["SystemBatterySupport"] = Call("GetSupportedBatteryCount");
            BatteryCount = 0;
            for (byte i = 0; i < 3; i++)
            {
                // Every slot first gets these marks, so slots beyond the supported count keep
                // them.
                SetMember(BatteryData, i, "TestResult", (uint)0xFF);
                SetMember(BatteryData, i, "BattMsgToDisplay", 8);
            }
            for (byte i = 0; i < (uint)this["SystemBatterySupport"]; i++)
            {
                // args[1] is the output slot that receives the battery's XML text.
                object[] args = { i, null };
                uint result = (uint)Call("GetBatteryInfo", args);
                if (result == 0)
                {
                    BatteryXmlData[i] = new XmlDocument();
                    BatteryXmlData[i].LoadXml((string)args[1]);
                    Call("ParseBatteryData", i, BatteryXmlData, BatteryData, BatteryInfo);
                    SetMember(BatteryData, i, "Present", true);
                    BatteryCount++;
                }
                else
                {
                    // A failed read stores its return code in TestResult, and the slot is not
                    // counted.
                    SetMember(BatteryData, i, "TestResult", result);
                }
            }
            // Reset first, so the value stays 0 when acPowerOn is false.
            this["ChargeControlSupported"] = 0;
            if (acPowerOn)
            {
                object[] args = { null };
                // The call's result is stored; its single output slot is not used afterwards.
                this["ChargeControlSupported"] = Call("GetChargeControlStatus", args);
            }
        }

        public void Options(params string[] args)
        {
            // Wrapping the array in object[] passes it as one string[] argument instead of letting
            // Invoke's params spread it.
            Call("ParseCommandLineOptions", new object[] { args });
        }

        public void Dispose()
        {
            // Restores the working directory and the process-wide settings so the next test starts
            // clean.
            Environment.CurrentDirectory = previousDirectory;
            Program.DebugLogDirectory = null;
            Program.TestModeInput = false;
            Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", null);
            Environment.SetEnvironmentVariable("CASL_STANDIN_DATA", null);
            try
            {
                // A folder that cannot be deleted yet is left behind rather than failing the test.
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
