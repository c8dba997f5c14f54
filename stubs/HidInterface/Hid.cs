// Stand-in for the Windows HID API (hid.dll, setupapi.dll and kernel32's CreateFile) that
// the class Hid wraps on Windows. Those DLLs don't load here. A HID device is a node in the
// device folder named by the environment variable HID_DEVICES (default: hid-devices under
// the temp folder); stubs/Board publishes the board stand-in there.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace HidInterface
{
    public class Hid
    {
        #region Structures

        public struct HIDP_CAPS
        {
            public Int16 OutputReportByteLength;
        }

        #endregion Structures

        #region Globals

        public HIDP_CAPS Capabilities;

        // keeps the stream that owns the last opened handle from being finalized
        private static FileStream deviceStream;

        #endregion Globals

        #region libc

        [DllImport("libc")]
        private static extern int access(String path, int mode);

        [DllImport("libc")]
        private static extern int tcflush(int fd, int queueSelector);

        #endregion libc

        public static void HidD_GetHidGuid(ref Guid hidGuid)
        {
            hidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        }

        /// <summary>
        /// Lists the device nodes that exist in the device folder
        /// </summary>
        /// <returns>true when at least one device is found</returns>
        public Boolean FindDeviceFromGuid(Guid myGuid, ref String[] devicePathName)
        {
            String folder = Environment.GetEnvironmentVariable("HID_DEVICES");
            if (String.IsNullOrEmpty(folder))
                folder = Path.Combine(Path.GetTempPath(), "hid-devices");
            if (!Directory.Exists(folder))
                return false;

            int count = 0;
            foreach (String entry in Directory.GetFileSystemEntries(folder))
            {
                // a link whose target is gone is no device
                if (count < devicePathName.Length && access(entry, 0) == 0)
                    devicePathName[count++] = entry;
            }
            return count > 0;
        }

        public static SafeFileHandle CreateFile(String lpFileName, UInt32 dwDesiredAccess, Int32 dwShareMode, IntPtr lpSecurityAttributes, Int32 dwCreationDisposition, Int32 dwFlagsAndAttributes, Int32 hTemplateFile)
        {
            // Mono's FileStream takes only handles that Mono opened itself
            deviceStream = new FileStream(lpFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            return deviceStream.SafeFileHandle;
        }

        /// <summary>
        /// A device node carries no report descriptor, so the output report length is 0 and
        /// the caller keeps its own packet size
        /// </summary>
        public HIDP_CAPS GetDeviceCapabilities(SafeFileHandle hidHandle)
        {
            return new HIDP_CAPS();
        }

        /// <summary>
        /// Drops pending input
        /// </summary>
        public void FlushQueue(SafeFileHandle hidHandle)
        {
            tcflush(hidHandle.DangerousGetHandle().ToInt32(), 0);
        }
    }
}
