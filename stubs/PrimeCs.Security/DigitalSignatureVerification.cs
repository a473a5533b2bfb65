// Stand-in for the PrimeCs.Security library (outside code that no package registry serves).
// VerifyEmbeddedSignature asks Windows' trust provider, WinVerifyTrust in wintrust.dll, to verify
// a file's embedded Authenticode signature. Where that provider can't be called, as under Mono on
// Linux, the file counts as not verified.
using System;
using System.Runtime.InteropServices;

namespace PrimeCs.Security
{
    public static class DigitalSignatureVerification
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WINTRUST_FILE_INFO
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WINTRUST_DATA
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = WTD_UI_NONE;
            public uint fdwRevocationChecks = WTD_REVOKE_NONE;
            public uint dwUnionChoice = WTD_CHOICE_FILE;
            public IntPtr pFile;
            public uint dwStateAction = 0;
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0;
            public uint dwUIContext = 0;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WINTRUST_DATA pWVTData);

        /// <summary>
        /// True only when the file carries a valid embedded signature.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string fileName)
        {
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
            fileInfo.pcwszFilePath = fileName;
            IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);
                WINTRUST_DATA data = new WINTRUST_DATA();
                data.pFile = pFileInfo;
                // INVALID_HANDLE_VALUE as the window: no user interface.
                return WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, data) == 0;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            finally
            {
                Marshal.DestroyStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFileInfo);
            }
        }
    }
}
