/*
 * Watches WMI for USB controller device arrivals and removals, passes each event to
 * caller-supplied handlers, and turns an event into the device IDs it links. AddUSBEventWatcher
 * starts both watchers, with WMI polling at withinInterval. WhoUSBControllerDevice is meant to be
 * called from inside those handlers.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace LocalWebSocketService
{
    /// <summary>
    /// USB设备插拔监视 (WMI Win32_USBControllerDevice)。
    /// </summary>
    public class USB
    {
        /// <summary>最近一次处理某设备事件的时间，用于去抖。</summary>
        public static Dictionary<string, DateTime> UsbEventDictionary = new Dictionary<string, DateTime>();

        private ManagementEventWatcher _insertWatcher;
        private ManagementEventWatcher _removeWatcher;

        public bool AddUSBEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval)
        {
            try
            {
                _insertWatcher = Watch("__InstanceCreationEvent", usbInsertHandler, withinInterval);
                _removeWatcher = Watch("__InstanceDeletionEvent", usbRemoveHandler, withinInterval);
                return true;
            }
            catch (Exception)
            {
                // If the removal watcher fails to start, the insertion watcher that already
                // started is stopped too, so neither is left running after a false return.
                _insertWatcher?.Stop();
                _removeWatcher?.Stop();
                return false;
            }
        }

        private static ManagementEventWatcher Watch(string eventClass, EventArrivedEventHandler handler, TimeSpan withinInterval)
        {
            var watcher = new ManagementEventWatcher(new WqlEventQuery(eventClass, withinInterval, "TargetInstance isa 'Win32_USBControllerDevice'"));
            watcher.EventArrived += handler;
            watcher.Start();
            return watcher;
        }

        /// <summary>
        /// 事件中的USB控制设备，Antecedent/Dependent 取其 DeviceID。
        /// </summary>
        public static USBControllerDevice[] WhoUSBControllerDevice(EventArrivedEventArgs e)
        {
            var target = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            // An event without a TargetInstance yields an empty array rather than null.
            if (target == null) return new USBControllerDevice[0];
            return new[]
            {
                new USBControllerDevice
                {
                    Antecedent = DeviceId(target["Antecedent"] as string),
                    Dependent = DeviceId(target["Dependent"] as string)
                }
            };
        }

        private static string DeviceId(string path)
        {
            // The greedy group runs to the last quote, and WMI's doubled backslashes are halved:
            // DeviceID="USB\\ROOT_HUB\\5&1" gives USB\ROOT_HUB\5&1. A path that does not match,
            // including null, is returned unchanged.
            var m = Regex.Match(path ?? string.Empty, "DeviceID=\"(.*)\"");
            return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\") : path;
        }
    }
}
