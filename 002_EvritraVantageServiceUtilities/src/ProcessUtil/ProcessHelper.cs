/*
 * Resolves a process ID to the path of its executable and finds a process's parent ID through
 * Windows native calls. GetProcessFullPath asks NtQuerySystemInformation for a PID's image name
 * without opening the process, then hands that name to DevicePathMapper. GetProcessFullPath2 opens
 * the process with limited-query rights, reads the Win32-form image name with
 * NtQueryInformationProcess and rewrites known prefixes through GetFullName. GetParentProcessId
 * walks a Toolhelp process snapshot. A failed lookup is reported as null or -1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Access right passed to OpenProcess; it allows only limited queries such as reading the
        /// image name.
        /// </summary>
        private const int QueryLimitedInformation = 0x00001000;
        /// <summary>
        /// Information class for NtQueryInformationProcess that returns the image name as a
        /// UNICODE_STRING followed by its text in the same buffer.
        /// </summary>
        private const int ProcessImageFileNameWin32 = 43;

        /// <summary>
        /// Retrieves the full path of the main module for the specified process using NtQuerySystemInformation.
        /// </summary>
        /// <param name="id">The process ID (PID).</param>
        /// <returns>The full file system path of the process's main module, or null if it cannot be determined.</returns>
        /// <remarks>
        /// This implementation uses Native API <c>NtQuerySystemInformation</c> with
        /// <see cref="NativeMethods.SystemInformationClass.SystemProcessIdInformation"/>
        /// to resolve the process image path.
        /// </remarks>
        public static string GetProcessFullPath(int id)
        {
            string pathInDevice = null;

            // The struct carries the PID in and a UNICODE_STRING whose Buffer points at a
            // 2048-byte unmanaged block (1024 * 2) for the native call to fill.
            var sysProcessIdInfo = new NativeMethods.SystemProcessIdInformation
                                   {
                                       ProcessId = (IntPtr)id,
                                       ImageName =
                                       {
                                           // Prepare UNICODE_STRING output buffer
                                           Buffer = Marshal.AllocHGlobal(1024 * 2),
                                           MaximumLength = 1024,
                                           Length = 0
                                       }
                                   };

            // Call NtQuerySystemInformation (SystemProcessIdInformation) to retrieve the device path.
            IntPtr pSysProcessIdInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.SystemProcessIdInformation)));
            // fDeleteOld is false because the target block was just allocated and holds no earlier
            // structure whose fields would need freeing.
            Marshal.StructureToPtr(sysProcessIdInfo, pSysProcessIdInfo, false);
            // The call writes into the unmanaged copy, not into sysProcessIdInfo, but both hold
            // the same ImageName.Buffer pointer, so the text can later be read through the managed
            // struct.
            var status = NativeMethods.NtQuerySystemInformation(NativeMethods.SystemInformationClass.SystemProcessIdInformation, pSysProcessIdInfo, Marshal.SizeOf(sysProcessIdInfo), out _);

            // The struct block is freed right after the call; only its status is needed from here
            // on, and the text lives in the separately allocated name buffer.
            Marshal.FreeHGlobal(pSysProcessIdInfo);
            if (status == NativeMethods.NtStatus.Success)
            {
                // ToString reads the name buffer up to its first null character; it does not use
                // the Length field.
                pathInDevice = DevicePathMapper.FromDevicePath(sysProcessIdInfo.ImageName.ToString());
            }
            // The name buffer is freed on both the success and the failure path, after its text
            // has been copied into a managed string.
            Marshal.FreeHGlobal(sysProcessIdInfo.ImageName.Buffer);

            return pathInDevice;
        }

        /// <summary>
        /// Get process full path using NtQueryInformationProcess.
        /// </summary>
        /// <param name="id">The pid</param>
        /// <returns>Process full path in string or NULL</returns>
        public static string GetProcessFullPath2(int id)
        {
            // Size in bytes of the first attempt; a longer name triggers one retry at the exact
            // size the call reports.
            const int bufferSize = 2048;
            IntPtr processHandle = NativeMethods.OpenProcess(QueryLimitedInformation, false, (uint)id);
            // CloseHandle is passed to DisposeAction as a lambda, tied to the scope of this using
            // block.
            using (new DisposeAction(() => NativeMethods.CloseHandle(processHandle)))
            {
                //Try get path with a 2048 buffer size first, since it is usually enough.
                IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
                // The lambda captures the variable buffer, not its value, so after the
                // reallocation below it refers to the new block, not the one already freed.
                using (new DisposeAction(() => Marshal.FreeHGlobal(buffer)))
                {
                    int status = NativeMethods.NtQueryInformationProcess(processHandle, ProcessImageFileNameWin32, buffer, bufferSize, out int returnLength);

                    //If the return length is longer than buffer, then realllocate the buffer for the required length and try again.
                    if (status == unchecked((int)0xC0000004)) // STATUS_INFO_LENGTH_MISMATCH
                    {
                        // The old block is freed before reassignment because the captured variable
                        // will then point at the new one.
                        Marshal.FreeHGlobal(buffer);
                        buffer = Marshal.AllocHGlobal(returnLength);
                        // returnLength from the first call is the size the data needs, so this
                        // second attempt is made once, at exactly that size.
                        status = NativeMethods.NtQueryInformationProcess(processHandle, ProcessImageFileNameWin32, buffer, returnLength, out returnLength);
                    }

                    // Successfully get path
                    if (status == 0)
                    {
                        // The buffer begins with a UNICODE_STRING header whose Buffer field points
                        // to text written into the same allocation.
                        NativeMethods.UnicodeString ustr = Marshal.PtrToStructure<NativeMethods.UnicodeString>(buffer);
                        if (ustr.Length == 0) return null; // empty, return directly
                        return GetFullName(ustr.ToString()); 
                    }
                }

                // Reached when either attempt ends with a nonzero status, such as when OpenProcess
                // failed and the handle is not valid.
                return null;
            }
        }

        /// <summary>
        /// Gets the parent process id of a process.
        /// </summary>
        /// <param name="id">The pid</param>
        public static int GetParentProcessId(int id)
        {
            // DwSize must hold the struct's size before Process32First is called, or the
            // enumeration fails.
            var procEntry = new NativeMethods.Processentry32();
            procEntry.DwSize = (uint)Marshal.SizeOf(typeof(NativeMethods.Processentry32));

            // Snapshot of the processes on the system; the loop scans it for the entry whose own
            // ID matches id.
            using (NativeMethods.SafeSnapshotHandle hSnapshot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.SnapshotFlags.Process, (uint)id))
            {
                if (hSnapshot.IsInvalid)
                    return -1;
                if (!NativeMethods.Process32First(hSnapshot, ref procEntry))
                {
                    Marshal.GetLastWin32Error();
                    return -1;
                }
                // Scanning ends when Process32Next returns false at the end of the list; a PID
                // that isn't present gives -1.
                do
                {
                    if (procEntry.Th32ProcessID == id)
                        return (int)procEntry.Th32ParentProcessID;
                } while (NativeMethods.Process32Next(hSnapshot, ref procEntry));
            }
            return -1;
        }

        /// <summary>
        /// Lets callers with a uint PID reach the NtQuerySystemInformation path, not
        /// GetProcessFullPath2.
        /// </summary>
        public static string GetProcessFullPath(uint pid) => GetProcessFullPath((int)pid);

        /// <summary>
        /// Rewrites the kernel forms of an image path into drive-letter paths, testing the prefixes
        /// in order and handing anything else to DevicePathMapper. For example "\??\C:\App\a.exe"
        /// becomes "C:\App\a.exe".
        /// </summary>
        private static string GetFullName(string? fullPath)
        {
            if (fullPath == null)
            {
                return null;
            }

            // Process from a AppX has full path which start with \\??\\
            if (fullPath.StartsWith(@"\??\"))
            {
                // Four characters drop the "\??\" prefix; this test is case-sensitive, unlike the
                // ones after it.
                return fullPath.Substring(4);
            }

            if (fullPath.StartsWith(@"\SystemRoot", StringComparison.InvariantCultureIgnoreCase))
            {
                // "\SystemRoot" is 11 characters long, so "\SystemRoot\System32\x.exe" becomes the
                // Windows folder plus "\System32\x.exe", e.g. "C:\Windows\System32\x.exe".
                return Environment.GetFolderPath(Environment.SpecialFolder.Windows) + fullPath.Substring(11);
            }

            if (fullPath.StartsWith(@"\System32", StringComparison.InvariantCultureIgnoreCase) ||
                fullPath.StartsWith(@"\SysWOW64", StringComparison.InvariantCultureIgnoreCase) ||
                fullPath.StartsWith(@"\SysArm32", StringComparison.InvariantCultureIgnoreCase) ||
                fullPath.StartsWith(@"\SyChpe32", StringComparison.InvariantCultureIgnoreCase))
            {
                // These paths are relative to the Windows folder and keep their leading backslash,
                // so they are appended directly.
                return Environment.GetFolderPath(Environment.SpecialFolder.Windows) + fullPath;
            }

            if (fullPath.StartsWith(@"\Windows", StringComparison.InvariantCultureIgnoreCase))
            {
                // GetPathRoot gives the system drive root, such as "C:\"; Substring(1) drops the
                // path's own leading backslash to avoid doubling it.
                return Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) + fullPath.Substring(1);
            }

            return DevicePathMapper.FromDevicePath(fullPath);
        }

        internal static class NativeMethods
        {
            public const int ErrorNoMoreFiles = 0x12;

            [DllImport("ntdll.dll", SetLastError = true)]
            public static extern int NtQueryInformationProcess(
                IntPtr processHandle,
                int processInformationClass,
                IntPtr processInformation,
                int processInformationLength,
                out int returnLength
            );

            [DllImport("kernel32.dll")]
            public static extern IntPtr OpenProcess(
                int dwDesiredAccess,
                bool bInheritHandle,
                uint dwProcessId
            );

            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = true)]
            public static extern bool CloseHandle(IntPtr hHandle);

            /// <summary>
            /// Mirrors the native UNICODE_STRING; Length and MaximumLength count bytes, not
            /// characters.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct UnicodeString
            {
                public ushort Length;
                public ushort MaximumLength;
                public IntPtr Buffer;

                public static implicit operator string(UnicodeString us)
                {
                    return us.ToString();
                }

                public override string ToString()
                {
                    // A zero Buffer gives an empty string instead of null.
                    return Marshal.PtrToStringUni(Buffer) ?? string.Empty;
                }
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern SafeSnapshotHandle CreateToolhelp32Snapshot(SnapshotFlags flags, uint id);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool Process32First(
                SafeSnapshotHandle hSnapshot,
                ref Processentry32 lppe
            );

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool Process32Next(
                SafeSnapshotHandle hSnapshot,
                ref Processentry32 lppe
            );

            /// <summary>
            /// Toolhelp snapshot selectors; only Process is used here.
            /// </summary>
            [Flags]
            internal enum SnapshotFlags : uint
            {
                HeapList = 0x00000001,
                Process = 0x00000002,
                Thread = 0x00000004,
                Module = 0x00000008,
                Module32 = 0x00000010,
                All = (HeapList | Process | Thread | Module),
                Inherit = 0x80000000,
                NoHeaps = 0x40000000
            }
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal sealed class SafeSnapshotHandle : SafeHandleMinusOneIsInvalid
            {
                /// <summary>
                /// Parameterless constructor lets the interop marshaler create the handle object
                /// returned by CreateToolhelp32Snapshot.
                /// </summary>
                internal SafeSnapshotHandle() : base(true)
                {
                }

                internal SafeSnapshotHandle(IntPtr handle) : base(true)
                {
                    this.SetHandle(handle);
                }

                protected override bool ReleaseHandle()
                {
                    return CloseHandle(handle);
                }
            }
            /// <summary>
            /// Field order mirrors the native process entry that the Toolhelp calls fill; SzExeFile
            /// is a fixed 260-character inline buffer.
            /// </summary>
            internal struct Processentry32
            {
                public uint DwSize;
                public uint CntUsage;
                public uint Th32ProcessID;
                public IntPtr Th32DefaultHeapID;
                public uint Th32ModuleID;
                public uint CntThreads;
                public uint Th32ParentProcessID;
                public int PcPriClassBase;
                public uint DwFlags;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0x104)]
                public string SzExeFile;
            }

            [DllImport("ntdll.dll")]
            public static extern NtStatus NtQuerySystemInformation(
                SystemInformationClass systemInformationClass,
                IntPtr systemInformation,
                int systemInformationLength,
                out uint returnLength
            );

            /// <summary>
            /// Only Success is compared; any other status is treated as failure.
            /// </summary>
            internal enum NtStatus : uint
            {
                Success = 0x00000000,
                Pending = 0x00000103,
                Error = 0xC0000000,
                MaximumNtStatus = 0xffffffff
            }

            internal enum SystemInformationClass
            {
                SystemProcessIdInformation = 0x58
            }

            /// <summary>
            /// Input and output of the SystemProcessIdInformation query: the caller sets ProcessId
            /// and supplies the name buffer in ImageName.
            /// </summary>
            internal struct SystemProcessIdInformation
            {
                public IntPtr ProcessId;
                public UnicodeString ImageName;
            }
        }
    }
}
