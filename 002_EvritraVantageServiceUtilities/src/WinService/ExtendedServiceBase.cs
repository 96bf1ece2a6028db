/*
 * Extends ServiceBase so a service can receive device-interface arrival and removal notifications.
 * The constructor uses reflection on ServiceBase's private members: it calls Initialize(false) and
 * swaps the private command and main callback delegates for this class's methods. The new main
 * callback registers for device notifications after the base start-up. The new command callback
 * unregisters on stop and shutdown and turns device events into OnDeviceChange calls. It passes
 * every other command to the base's private ServiceCommandCallbackEx. Each reflection step depends
 * on a private member name; when a member is absent, that step is skipped.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using static Evritra.VantageService.Utilities.WinService.DeviceChangeNativeInvoke;

namespace Evritra.VantageService.Utilities.WinService
{
    public class ExtendedServiceBase : ServiceBase
    {
        private const BindingFlags NonPubMethodFlags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod;
        private const BindingFlags NonPubFieldFlags = BindingFlags.NonPublic | BindingFlags.Instance;

        private static readonly Type BaseType = typeof(ServiceBase);
        private static readonly Type ExtendedType = typeof(ExtendedServiceBase);
        private readonly MethodInfo _serviceMainCallbackEx;
        private readonly object _devHandlerLock = new object();
        private IntPtr _deviceNotifyHandle = IntPtr.Zero;
        private IntPtr _deviceEventHandle = IntPtr.Zero;


        protected ExtendedServiceBase()
        {
            // Points a private base delegate field at this class's method of the given name, using
            // the field's own delegate type. Nothing changes when the field is absent or null, or
            // when the method is missing.
            void ReplaceDelegateMethod(string delegateName, string replaceMethodName)
            {
                var field = BaseType.GetField(delegateName, BindingFlags.Instance | BindingFlags.NonPublic);
                var dlgtObj = field?.GetValue(this);
                if (dlgtObj == null)
                    return;

                var extendMethodInfo = ExtendedType.GetMethod(replaceMethodName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod);
                var dlgt = extendMethodInfo?.CreateDelegate(dlgtObj.GetType(), this);

                if (dlgt != null)
                {
                    field.SetValue(this, dlgt);
                }
            }

            _serviceMainCallbackEx = BaseType.GetMethod("ServiceCommandCallbackEx", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod);
            var methodInfo = BaseType.GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod);
            // Runs before the delegate swaps below, which leave any still-null field untouched.
            methodInfo?.Invoke(this, new object[] { false });

            ReplaceDelegateMethod("commandCallbackEx", nameof(ExtendedServiceCommandCallback));
            ReplaceDelegateMethod("mainCallback", nameof(ExtendedServiceMainCallback));
        }

        /// <summary>
        /// Read at start-up to decide whether to register, and again on every stop, shutdown or
        /// device-event command.
        /// </summary>
        public bool CanHandleDeviceEvent
        {
            get;
            set;
        }

        protected virtual void OnDeviceChange(DeviceChangeEventArgs deviceChangeEventArg)
        {
        }
        
        protected void ExtendedServiceMainCallback(int argCount, IntPtr argPointer)
        {
            // Registration happens after the base callback returns, using its ServiceHandle.
            base.ServiceMainCallback(argCount, argPointer);
            if (CanHandleDeviceEvent)
            {
                RegisterDeviceNotification();
            }
        }

        private int ExtendedServiceCommandCallback(int command, int eventType, IntPtr eventData, IntPtr context)
        {
            // Windows service control codes: 1 is stop and 5 is shutdown. After unregistering they
            // fall through to the base handler, so the service still stops.
            if (command == 1 || command == 5)
            {
                if (CanHandleDeviceEvent)
                {
                    UnRegisterDeviceNotification();
                }
            }
            else if (command == 11)
            {
                if (CanHandleDeviceEvent)
                {
                    // 0x8000 is device arrival and 0x8004 is removal complete. The small header is
                    // read first to confirm a device-interface broadcast before the larger
                    // structure is read from the same pointer.
                    if (eventType is 0x8000 or 0x8004)
                    {
                        var dbcvHdr = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(eventData, typeof(DEV_BROADCAST_HDR));
                        if (dbcvHdr.DbchDevicetype == DeviceType.DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            var dbcvDev = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(eventData, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                            OnDeviceChange(new DeviceChangeEventArgs(dbcvDev.DbccName, dbcvDev.DbccClassguid, eventType));
                        }
                    }
                }
                return 0;
            }

            var retVal = 0;
            try
            {
                // A missing base method makes Invoke yield null, which converts to 0. Exceptions
                // from the reflected call are swallowed and also return 0.
                retVal = Convert.ToInt32(_serviceMainCallbackEx?.Invoke(this, new object[] { command, eventType, eventData, context }));
            }
            catch (Exception)
            {
                // All internal exception.
            }
            return retVal;
        }
        
        private void UnRegisterDeviceNotification()
        {
            lock (_devHandlerLock)
            {
                if (_deviceNotifyHandle == IntPtr.Zero && _deviceEventHandle == IntPtr.Zero)
                {
                    return;
                }
                UnregisterDeviceNotification(_deviceNotifyHandle);
                UnregisterDeviceNotification(_deviceEventHandle);
                // Both handles are cleared so a later start can register again.
                _deviceNotifyHandle = IntPtr.Zero;
                _deviceEventHandle = IntPtr.Zero;
            }
        }

        private void RegisterDeviceNotification()
        {
            lock (_devHandlerLock)
            {
                if (_deviceNotifyHandle != IntPtr.Zero && _deviceEventHandle != IntPtr.Zero)
                {
                    return;
                }
                var devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
                // DbccSize must hold the marshalled size of the structure for the registration
                // call to accept the filter.
                var size = Marshal.SizeOf(devBroadcastDeviceInterface);
                devBroadcastDeviceInterface.DbccSize = (uint)size;
                devBroadcastDeviceInterface.DbccDevicetype = DeviceType.DBT_DEVTYP_DEVICEINTERFACE;

                // Registration copies the filter, so the buffer is freed once it returns.
                var interfaceBufPtr = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.StructureToPtr(devBroadcastDeviceInterface, interfaceBufPtr, true);

                    // DEVICE_NOTIFY_SERVICE_HANDLE sends notifications to the service's control
                    // handler, which receives them as command 11 above. ALL_INTERFACE_CLASSES
                    // makes every interface class be reported, regardless of the class GUID in the
                    // filter.
                    _deviceEventHandle = DeviceChangeNativeInvoke.RegisterDeviceNotification(ServiceHandle, interfaceBufPtr,
                        DeviceNotification.DEVICE_NOTIFY_SERVICE_HANDLE | DeviceNotification.DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
                }
                finally
                {
                    Marshal.FreeHGlobal(interfaceBufPtr);
                }
            }
        }
    }
}
