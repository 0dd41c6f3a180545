/*
 * Runs a single-instance background service that exposes WebSocket endpoints on the loopback
 * address from a hidden console. Main kills any other process with the same name, registers one
 * handler type per path on port 2012 and starts the server. It then starts background tasks that
 * call SealAndCertDic.Update. When the WithHCT setting is true, each UDP datagram to loopback port
 * 2013 triggers the call; otherwise debounced USB insert and remove events do. A further task
 * re-hides the console for three minutes, and Main blocks forever so the thread-pool tasks and the
 * server keep running.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class Program
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Directory of the running executable, taken from the main module path rather than the
        /// working directory, so it does not depend on where the service is launched from.
        /// </summary>
        static readonly string CurrentDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        #region 隐藏主窗口
        /// <summary>
        /// FindWindow with a null class name matches a top-level window by its title alone, and
        /// ShowWindow with 0 hides it.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll", EntryPoint = "ShowWindow")]
        public static extern bool ShowWindow(IntPtr hWnd, int type);

        [DllImport("User32.dll")]

        public static extern int SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int Width,
                                                  int Height, int flags);

        [DllImport("User32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion
        static void Main(string[] args)
        {
            logger.Info("ProcessCurrentDir:" + CurrentDir);
            // The title is set before hiding because the hide call finds the console window by
            // this exact text.
            Console.Title = "LocalWebSocketService";
            ShowWindow(FindWindow(null, "LocalWebSocketService"), 0);
           
            // Every other process with this name is killed and awaited before the server binds,
            // since an earlier instance may still hold loopback port 2012. Comparing IDs keeps the
            // current process out of the loop.
            foreach (var item in Process.GetProcessesByName("LocalWebSocketService"))
            {
                if (item.Id != Process.GetCurrentProcess().Id)
                {
                    logger.Info($"Found Previous Process:{item.Id}");
                    item.Kill();
                    item.WaitForExit();
                }
            }

            // Binding to IPAddress.Loopback means only clients on this machine can connect.
            // websocket-sharp creates a new handler instance for each connection on a path.
            var wssv = new WebSocketServer(IPAddress.Loopback, 2012);
            wssv.AddWebSocketService<CertInfoHandler>("/CertInfo");
            wssv.AddWebSocketService<SealAndCertBase64Handler>("/SealAndCertBase64");
            wssv.AddWebSocketService<SignDataHandler>("/SignData");
            wssv.AddWebSocketService<SignDataExHandler>("/SignDataEx");
            wssv.AddWebSocketService<ChangePinHandler>("/ChangePin");
            wssv.AddWebSocketService<HashHandler>("/Hash");
            wssv.AddWebSocketService<VerifyPinHandler>("/VerifyPin");
            wssv.AddWebSocketService<SerialIdHandler>("/SerialId");
            wssv.AddWebSocketService<ProductsHandler>("/Products");
            wssv.AddWebSocketService<PromptPinHandler>("/PromptPin");

            wssv.AddWebSocketService<AuthHandler>("/Auth");
            wssv.AddWebSocketService<GeneratePicHandler>("/GeneratePic");
            wssv.AddWebSocketService<WritePicHandler>("/WritePic");
            wssv.AddWebSocketService<WriteAuthHandler>("/WriteAuth");
            wssv.AddWebSocketService<WriteUkeyHandler>("/WriteUkey");
            wssv.AddWebSocketService<ReadUkeyHandler>("/ReadUkey");
            wssv.AddWebSocketService<EncryptCertBase64Handler>("/EncryptCertBase64");
            wssv.AddWebSocketService<EncryptCertListHandler>("/EncryptCertList");
            wssv.AddWebSocketService<VerifyEncryptPinHandler>("/VerifyEncryptPin");
            wssv.AddWebSocketService<DecryptHandler>("/Decrypt");
            wssv.AddWebSocketService<ComputeSealHashHandler>("/ComputeSealHash");
            wssv.AddWebSocketService<ComputeSealHandler>("/ComputeSeal");
            wssv.AddWebSocketService<GetSealInfoHandler>("/GetSealInfo");
            wssv.AddWebSocketService<VerifySealDataHandler>("/VerifySealData");
            wssv.AddWebSocketService<VerifySigHandler>("/VerifySig");

            wssv.AddWebSocketService<RefreshHandler>("/Refresh");
            wssv.AddWebSocketService<ImportSymKeyHandler>("/ImportSymKey");
            wssv.AddWebSocketService<WriteESealHandler>("/WriteESeal");
            wssv.AddWebSocketService<ReadESealHandler>("/ReadESeal");

            wssv.Start();


            // A missing or unparsable WithHCT value leaves isWithHCT false, so the USB watcher
            // becomes the trigger for updates.
            bool.TryParse(ConfigurationManager.AppSettings["WithHCT"], out bool isWithHCT);
            if (isWithHCT)
            {
                Task.Factory.StartNew(() =>
                {
                    // Each datagram of one or more bytes on loopback port 2013 triggers an update,
                    // and its contents are ignored. Receive blocks, so this loop holds its task
                    // for the life of the process.
                    Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    s.Bind(new IPEndPoint(IPAddress.Loopback, 2013));
                    while (true)
                    {
                        byte[] b = new byte[1024];

                        if (s.Receive(b) > 0)
                        {
                            SealAndCertDic.Update();
                        }
                    }
                });
            }
#region USB设备插拔事件监控

            Task.Factory.StartNew(() =>
            {
                var usbWatcher = new USB();
                // One update runs before the watcher is attached, so devices already plugged in at
                // startup are reflected without waiting for an event.
                SealAndCertDic.Update();
                usbWatcher.AddUSBEventWatcher(
                new System.Management.EventArrivedEventHandler((sender, eventArgs) =>
                {

                    // When isWithHCT is true, both handlers return without acting and updates come
                    // only from the UDP listener.
                    if (!isWithHCT)
                    {
                        var devInfo = USB.WhoUSBControllerDevice(eventArgs);

                        // An event is ignored unless the dependent ID starts with USB, and also
                        // when the same ID was seen less than 0.2 seconds ago. For example, with
                        // an ID recorded at t, an event at t+0.1 s is dropped but one at t+0.3 s
                        // is handled. Insert and remove share one dictionary, so a removal right
                        // after an insertion of the same ID is also dropped.
                        if (!devInfo.First().Dependent.StartsWith("USB")
                            || (USB.UsbEventDictionary.ContainsKey(devInfo.First().Dependent) && DateTime.Now - USB.UsbEventDictionary[devInfo.First().Dependent] < TimeSpan.FromSeconds(0.2)))
                        {
                            return;
                        }
                        logger.Info("USB设备插入，设备ID：" + devInfo.First().Dependent+"，时间："+DateTime.Now.ToLongTimeString());
                        // The timestamp is stored only for handled events, so a burst of dropped
                        // events does not extend the window.
                        USB.UsbEventDictionary[devInfo.First().Dependent] = DateTime.Now;

                        SealAndCertDic.Update();
                    }
                }),
                new System.Management.EventArrivedEventHandler((sender, eventArgs) =>
                {
                    if (!isWithHCT)
                    {
                        var devInfo = USB.WhoUSBControllerDevice(eventArgs);

                        // Applies the same prefix and 0.2-second filter as the insertion handler,
                        // here to removal events.
                        if (!devInfo.First().Dependent.StartsWith("USB") ||
                        (USB.UsbEventDictionary.ContainsKey(devInfo.First().Dependent) && DateTime.Now - USB.UsbEventDictionary[devInfo.First().Dependent] < TimeSpan.FromSeconds(0.2)))
                        {
                            return;
                        }
                        logger.Info("USB设备拔出，设备ID：" + devInfo.First().Dependent + "，时间：" + DateTime.Now.ToLongTimeString());
                        USB.UsbEventDictionary[devInfo.First().Dependent] = DateTime.Now;

                        SealAndCertDic.Update();
                    }
                }), TimeSpan.FromSeconds(1));
            });
            #endregion

#region 状态保持隐藏

                 Task.Factory.StartNew(() =>
            {
                // Re-hides the console once a second, 180 times, for roughly three minutes after
                // startup.
                int tick = 180;
                while (tick > 0)
                {
                    ShowWindow(FindWindow(null, "LocalWebSocketService"), 0);
                    tick--;
                    Thread.Sleep(1000);
                }
           });

            #endregion

            // Lists the registered paths only if the server actually started listening.
            if (wssv.IsListening)
            {
                Console.WriteLine("Listening on port {0}, and providing WebSocket services:", wssv.Port);
                foreach (var path in wssv.WebSocketServices.Paths)
                    Console.WriteLine("- {0}", path);
            }

            // Nothing ever sets this event, so WaitOne(-1) blocks Main indefinitely. If Main
            // returned, the process would end and take the thread-pool tasks with it.
            System.Threading.AutoResetEvent autoReset = new System.Threading.AutoResetEvent(false);
            autoReset.WaitOne(-1);
        }
    }
}
