using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace IXVEVO.DeviceFramework
{
    /// <summary>
    /// The raw SMBIOS tables that Windows reports through WMI (root\WMI,
    /// MSSMBios_RawSMBIOSTables.SMBiosData), and the strings of their structures.
    /// </summary>
    public class SMBIOSdata
    {
        private const int SMBIOS_END_OF_TABLE = 127;

        private byte[] RawData;

        /// <summary>
        /// Reads the raw tables. Returns false when the query fails or gives no data.
        /// </summary>
        public bool GetRawData()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT SMBiosData FROM MSSMBios_RawSMBIOSTables");
                foreach (ManagementObject obj in searcher.Get())
                {
                    RawData = obj.Properties["SMBiosData"].Value as byte[];
                    if (RawData != null)
                    {
                        return true;
                    }
                }
            }
            catch (ManagementException)
            {
            }
            return false;
        }

        /// <summary>
        /// Gives the strings of the first structure of the given type, separated by spaces.
        /// Returns false when the tables hold no structure of that type.
        /// </summary>
        public bool GetTableStrings(int type, ref string tableStrings)
        {
            int offset = 0;
            while (RawData != null && offset + 4 <= RawData.Length)
            {
                int structType = RawData[offset];
                int length = RawData[offset + 1];
                if (length < 4)
                {
                    break;
                }

                // The formatted part is followed by its strings, each ending in a zero byte, and
                // one more zero byte ends the set (two zero bytes when there are no strings).
                int pos = offset + length;
                List<string> strings = new List<string>();
                while (pos < RawData.Length && RawData[pos] != 0)
                {
                    int start = pos;
                    while (pos < RawData.Length && RawData[pos] != 0)
                    {
                        pos++;
                    }
                    strings.Add(Encoding.ASCII.GetString(RawData, start, pos - start));
                    pos++;
                }
                pos += (strings.Count == 0) ? 2 : 1;

                if (structType == type)
                {
                    tableStrings = string.Join(" ", strings);
                    return true;
                }
                if (structType == SMBIOS_END_OF_TABLE)
                {
                    break;
                }
                offset = pos;
            }
            return false;
        }
    }
}
