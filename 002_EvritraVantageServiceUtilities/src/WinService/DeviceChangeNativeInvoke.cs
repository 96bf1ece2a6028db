/*
 * A caller fills a DEV_BROADCAST_DEVICEINTERFACE, marshals it to unmanaged memory as the filter
 * and calls RegisterDeviceNotification. Later it passes the returned handle to
 * UnregisterDeviceNotification. A zero handle means failure, and Marshal.GetLastWin32Error gives
 * the reason. Incoming notices begin with DEV_BROADCAST_HDR, whose device type tells which
 * structure follows.
 */
using System;
using System.Runtime.InteropServices;

namespace Evritra.VantageService.Utilities.WinService
{
    /// <summary>
    /// user32 device notification calls and the Windows SDK structures they use.
    /// </summary>
    public static class DeviceChangeNativeInvoke
    {
        public enum DeviceType : uint
        {
            DBT_DEVTYP_OEM = 0,
            DBT_DEVTYP_VOLUME = 2,
            DBT_DEVTYP_PORT = 3,
            DBT_DEVTYP_DEVICEINTERFACE = 5,
            DBT_DEVTYP_HANDLE = 6
        }

        [Flags]
        public enum DeviceNotification : uint
        {
            /// <summary>
            /// WINDOW_HANDLE and SERVICE_HANDLE say what kind of handle hRecipient is;
            /// ALL_INTERFACE_CLASSES, OR'ed in, makes the filter's class guid ignored.
            /// </summary>
            DEVICE_NOTIFY_WINDOW_HANDLE = 0,
            DEVICE_NOTIFY_SERVICE_HANDLE = 1,
            DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            public uint DbchSize;
            public DeviceType DbchDevicetype;
            public uint DbchReserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            /// <summary>
            /// DbccSize must hold the marshalled size of the structure before it is used as a
            /// filter.
            /// </summary>
            public uint DbccSize;
            public DeviceType DbccDevicetype;
            public uint DbccReserved;
            public Guid DbccClassguid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string DbccName;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, DeviceNotification flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterDeviceNotification(IntPtr handle);
    }
}
