/*
 * Bridges a virtual network adapter, opened through kernel32, with the rest of the service.
 * StartDevice finds the adapter in the registry, opens it, and sets media status and IP
 * configuration by DeviceIoControl. It then starts one reader thread and a pool of worker threads.
 * The reader loops on BeginRead, pushes each packet into a locked queue and signals a shared
 * AutoResetEvent; the workers drain the queue and raise TunRead packet events. Packets going the
 * other way arrive through PacketEvent and are written synchronously, while StopDevice must wake
 * every worker before it closes the stream.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Win32;
using System.Net;
using Newtonsoft.Json;
using NLog;
using PublicOvocConnectorService.CmdShellLayer;
using PublicOvocConnectorService.Config;
using PublicOvocConnectorService.Model;
using PublicOvocConnectorService.Model.Rest;
using PublicOvocConnectorService.RestApiClient;
using PublicOvocConnectorService.Utilities;
using WebSocketSharp;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PublicOvocConnectorService.ServerLogic.Handler
{
    internal class TunDeviceHandler : BaseHandler
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /* set access mask and block size to be used when writing and reading to device */
        const uint FILE_ANY_ACCESS = 0;
        /// <summary>
        /// FILE_DEVICE_UNKNOWN, FILE_ANY_ACCESS and METHOD_BUFFERED are the inputs that CTL_CODE
        /// packs into the DeviceIoControl codes below.
        /// </summary>
        const uint FILE_DEVICE_UNKNOWN = 0x00000022;
        const uint METHOD_BUFFERED = 0;

        /* Create persistent or temporary file */
        const int FILE_ATTRIBUTE_SYSTEM = 0x4;

        /* Initiate overlapped structure I/O operations:
         https://msdn.microsoft.com/en-us/library/windows/desktop/aa363858(v=vs.85).aspx*/
        const int FILE_FLAG_OVERLAPPED = 0x40000000;


        /// <summary>
        /// Static, so every instance shares it. Enqueue sets it once per packet, and each Set of an
        /// auto-reset event releases one waiting DequeueJob thread. On stop, each worker sets it
        /// again to pass the wake-up along.
        /// </summary>
        public static AutoResetEvent oSignalQueueEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set once, by the last DequeueJob worker to stop; StopDevice blocks on it.
        /// </summary>
        public static AutoResetEvent oAllStoppedEvent = new AutoResetEvent(false);

        /// <summary>
        /// ++ on a volatile field is not atomic, so workers raise the count with Interlocked.
        /// </summary>
        static volatile int _nStoppedThreads = 0;

        /// <summary>
        /// Highest queue length seen so far; it is written only inside the queue lock in Enqueue.
        /// </summary>
        static volatile int _tunMaxQueueSize = 0;

        /* This method creates a new file or opens an existing file ... the function returns a handle we can use to access the device.*/
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateFile(
        string filename,
        [MarshalAs(UnmanagedType.U4)] FileAccess fileaccess,
        [MarshalAs(UnmanagedType.U4)] FileShare fileshare,
        int securityattributes,
        [MarshalAs(UnmanagedType.U4)] FileMode creationdisposition,
        int flags,
        IntPtr template
    );

        /*device I/O control code*/
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr hDevice,
           UInt32 dwIoControlCode,
           IntPtr lpInBuffer,
           UInt32 nInBufferSize,
           IntPtr lpOutBuffer,
           UInt32 nOutBufferSize,
           out Int32 lpBytesReturned,
           IntPtr lpOverlapped);

        /// <summary>
        /// Set true only after _Tun is created in StartDevice, and false in StopDevice before the
        /// stream is closed. ReadDeviceJob leaves its loop when it turns false.
        /// </summary>
        private bool _isRunning;
        private FileStream _Tun;
        /// <summary>
        /// Auto-reset events paired with the callbacks below. Each Begin call waits on its event
        /// and the callback sets it after End, which makes the asynchronous calls block.
        /// </summary>
        private EventWaitHandle _WaitObjectWrite;
        private EventWaitHandle _WaitObjectRead;
        private AsyncCallback _writeCallback;
        private AsyncCallback _readCallback;
        /// <summary>
        /// One buffer reused by every read. _BytesRead is written in ReadDataCallback before the
        /// read event is set, and holds how much of the buffer the last read filled.
        /// </summary>
        private Byte[] _readBuffer;
        private int _BytesRead;

        /// <summary>
        /// Packets read from the device and waiting for a worker. They are touched only under
        /// _queueLock, apart from the Count checks in DequeueJob.
        /// </summary>
        private Queue<Byte[]> _queue;
        private object _queueLock;
        /// <summary>
        /// Stop request that each DequeueJob worker checks after it wakes.
        /// </summary>
        private bool _bStopThreads;
        /// <summary>
        /// Local address from the connection settings, stored once the device setup steps have
        /// succeeded.
        /// </summary>
        public string AssignedIp { get; private set; }

        public TunDeviceHandler()
        {
            _WaitObjectWrite = new EventWaitHandle(false, EventResetMode.AutoReset);
            _WaitObjectRead = new EventWaitHandle(false, EventResetMode.AutoReset);
            _writeCallback = new AsyncCallback(WriteDataCallback);
            _readCallback = new AsyncCallback(ReadDataCallback);
            _readBuffer = new Byte[ServerLogicDefs.TunReadBuffSize];
            _queue = new Queue<Byte[]>(ServerLogicDefs.TunQueueInitialCapacity);
            _queueLock = new object();
        }

        /// <summary>
        /// Returns true whether or not setup succeeded; any exception inside the try becomes a
        /// Major TunDevice alarm and a warning.
        /// </summary>
        public bool StartDevice(Dictionary<string, string> settings)
        {
            try
            {
                // Reset so the workers started below keep running after an earlier StopDevice.
                _bStopThreads = false;

                _log.Info("TunDeviceHandler: StartDevice");

                // Empty when no adapter matches, and the device path below is then built with no
                // identifier.
                string deviceIdForOpen = GetDeviceGuid();

                Console.WriteLine(HumanName(deviceIdForOpen));
                // The return value is not checked against an invalid handle.
                IntPtr p = CreateFile("\\\\.\\Global\\" + deviceIdForOpen + ".tap", FileAccess.ReadWrite, FileShare.ReadWrite, 0, FileMode.Open, FILE_ATTRIBUTE_SYSTEM | FILE_FLAG_OVERLAPPED, IntPtr.Zero);

                int bytesReturned = 0;
                // If the settings lack the IP header, this throws KeyNotFoundException, which the
                // catch below handles. WebSocketHandler fills these settings from the connection's
                // response headers.
                string localIP = settings[ServerLogicDefs.WsXHeaderIp];

                // With ownsHandle true, disposing the SafeFileHandle closes the native handle.
                SafeFileHandle handle = new SafeFileHandle(p, true);

                /* set connection status 0-disconnected 1-connected*/
                IntPtr status_ptr = Marshal.AllocHGlobal(4);
                // Per the comment above, 1 marks the adapter as connected. The same 4-byte buffer
                // serves as both input and output.
                Marshal.WriteInt32(status_ptr, 1);
                // TAP_CONTROL_CODE(6, METHOD_BUFFERED) gives (0x22 << 16) | (6 << 2) = 0x220018.
                if (!DeviceIoControl(p, TAP_CONTROL_CODE(6, METHOD_BUFFERED), status_ptr, 4, status_ptr, 4, out bytesReturned, IntPtr.Zero))
                {
                    throw new IOException(string.Format("Set media status failed. Win32 error={0}", Marshal.GetLastWin32Error()));
                }

                /* set local ip address */
                IntPtr network_ptr = Marshal.AllocHGlobal(12);
                byte[] localIPAdress = System.Net.IPAddress.Parse(localIP).GetAddressBytes();
                Array.Reverse(localIPAdress);
                uint uipLocalIp = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(localIPAdress, 0));

                // The mask goes through the same conversion and lands in network order at offset
                // 4.
                byte[] iMask = System.Net.IPAddress.Parse(ServerLogicDefs.OvocInternalMask).GetAddressBytes();
                Array.Reverse(iMask);
                uint uiIPMaks = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(iMask, 0));
                Marshal.WriteInt32(network_ptr, 0, (int)uipLocalIp);
                Marshal.WriteInt32(network_ptr, 4, (int)uiIPMaks);
                Marshal.WriteInt32(network_ptr, 8, 16777215);

                // Request 10 gives 0x220028; the input is the 12-byte block of address, mask and
                // third field.
                if (!DeviceIoControl(p, TAP_CONTROL_CODE(10, METHOD_BUFFERED), network_ptr, 12, network_ptr, 12, out bytesReturned, IntPtr.Zero))
                {
                    throw new IOException(string.Format("Set IP configuration failed. Win32 error={0}", Marshal.GetLastWin32Error()));
                }

                // Separately assigns the address to the Windows adapter found by description. It
                // uses ServerLogicDefs.LocalMask rather than the internal mask given to the
                // driver.
                if (!SetLocalNetwork(localIP))
                {
                    throw new IOException("Setting the local network address failed");
                }

                // Reached only after all three configuration steps succeed.
                AssignedIp = localIP;
                // The monitor is notified on the thread pool without delaying start-up, and send
                // failures there are only logged.
                Task.Run(() =>
                {
                    return UpdateMonitorAboutIpAddress(localIP);
                });


                // The FileStream takes ownership of the handle through SafeFileHandle and closes
                // it on _Tun.Close. Synchronous and unbuffered: off Windows a handle can't back an
                // asynchronous FileStream, and a buffered one holds every BeginWrite until the
                // pending BeginRead ends.
                _Tun = new FileStream(handle, FileAccess.ReadWrite, 0, false);
                // Set before the threads start, since ReadDeviceJob leaves at once if it sees
                // false.
                _isRunning = true;

                //Start n threads to dequeue the jobs.
                Thread[] listOfThreads = new Thread[ServerLogicDefs.NumOfTunProcessThreads];
                // Each worker gets this instance as its start argument because DequeueJob is
                // static.
                for (int i = 0; i < ServerLogicDefs.NumOfTunProcessThreads; ++i)
                {
                    listOfThreads[i] = new Thread(DequeueJob);
                    listOfThreads[i].Start(this);
                }

                // A single reader thread at highest priority drives every BeginRead. Reads never
                // overlap because it waits for each one to finish.
                Thread thread = new Thread(() =>
                {
                    ReadDeviceJob(this);
                });

                thread.Priority = ThreadPriority.Highest;
                thread.Start();

                // AlarmHandler forwards this Cleared alarm only if it differs from the last sent
                // TunDevice state. It also drops a Major still inside its three-second window.
                PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Cleared, ServerLogicDefs.AlarmTunCreateSuccTxt);
            }
            catch (Exception ex)
            {
                PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Major, ServerLogicDefs.AlarmTunCreateErrTxt);
                _log.Warn(string.Format("TunDeviceHandler: StartDevice unable to start device. Err={0}", ex.Message));
            }

            return true;
        }

        /// <summary>
        /// Blocks until NumOfTunProcessThreads workers have reported stopping, so it returns only
        /// when those workers are running.
        /// </summary>
        public bool StopDevice()
        {
            _log.Info("TunDeviceHandler: StopDevice");

            // The count is reset before the stop flag goes up, so every worker's increment counts
            // toward this stop.
            _nStoppedThreads = 0;
            _bStopThreads = true;
            // Wakes one worker, which sets the event again as it exits, so the wake-up passes from
            // worker to worker.
            oSignalQueueEvent.Set();

            oAllStoppedEvent.WaitOne();
            _log.Info("TunDeviceHandler: StopDevice all pulling threads stopped");

            // The reader thread leaves its loop the next time it checks this flag.
            _isRunning = false;
            _Tun.Close();

            return true;
        }

        /// <summary>
        /// Worker loop: sleeps on the shared event, then drains the whole queue, publishing each
        /// packet as a TunRead event on this thread.
        /// </summary>
        static private void DequeueJob(Object obj)
        {
            TunDeviceHandler Me = (TunDeviceHandler)obj;
            while (true)
            {
                oSignalQueueEvent.WaitOne();

                if (Me._bStopThreads)
                {
                    _log.Info("TunDeviceHandler: DequeueJob thread {0} stoped", Thread.CurrentThread.ManagedThreadId);
                    // Set again so the next waiting worker also wakes and sees the stop flag.
                    oSignalQueueEvent.Set();
                    // With 4 workers the increments return 1, 2, 3 and 4, and only the fourth sets
                    // oAllStoppedEvent.
                    if (Interlocked.Increment(ref _nStoppedThreads) >= ServerLogicDefs.NumOfTunProcessThreads)
                    {
                        oAllStoppedEvent.Set();
                    }
                    return;
                }

                // Count is read outside the lock. TryDequeue checks again under the lock, so a
                // worker that loses a race gets false and loops.
                while (Me._queue.Count > 0)
                {
                    byte[] sData;
                    if (Me.TryDequeue(out sData))
                    {
                        Me.PublishPacketEvent(HandlerEventType.TunRead, sData);
                    }
                }
            }
        }

        /// <summary>
        /// Signals inside the lock after adding, so a woken worker finds this packet unless another
        /// worker has already taken it.
        /// </summary>
        void Enqueue(byte[] data)
        {
            lock (_queueLock)
            {
                _queue.Enqueue(data);
                if (_queue.Count > _tunMaxQueueSize)
                {
                    _tunMaxQueueSize = _queue.Count;
                }
                oSignalQueueEvent.Set();
            }
        }

        /// <summary>
        /// On an empty queue, returns false and leaves data null.
        /// </summary>
        public bool TryDequeue(out byte[] data)
        {
            data = null;
            bool ret = false;
            lock (_queueLock)
            {
                if (_queue.Count > 0)
                {
                    data = _queue.Dequeue();
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Write is made synchronous by waiting on _WaitObjectWrite; the callback sets it whether
        /// EndWrite succeeds or throws.
        /// </summary>
        public void PacketEvent(object sender, PacketEventArgs ev)
        {
            // When the device is not running, the event is marked Canceled so that
            // PublishPacketEvent in the sender returns false.
            if (_isRunning)
            {
                try
                {
                    Object thisLock = 0;
                    // WriteDataCallback does not read the state object passed here.
                    _Tun.BeginWrite(ev.Packet, 0, ev.Packet.Length, _writeCallback, thisLock);
                    // Blocks the caller until WriteDataCallback sets the event.
                    _WaitObjectWrite.WaitOne();

                    System.Threading.CancellationTokenSource source = new System.Threading.CancellationTokenSource();

                    _Tun.FlushAsync(source.Token);
                    source.Cancel();

                    // Every successful write publishes a Cleared alarm, which AlarmHandler ignores
                    // when the sent state is already Cleared.
                    PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Cleared, ServerLogicDefs.AlarmTunWriteSuccTxt);
                    ev.Canceled = false;
                }
                catch (Exception ex)
                {
                    PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Major, ServerLogicDefs.AlarmTunWriteErrTxt);
                    _log.Warn(String.Format("TunDeviceHandler: PacketEvent unable write to device. Err={0}", ex.Message));
                }
            }
            else
            {
                ev.Canceled = true;
                _log.Warn(string.Format("TunDeviceHandler: Packet Event type = {0} canceled", ev.Type));
            }
        }



        /// <summary>
        /// LocalIP restarts the device with the new settings, stopping it first if it is running.
        /// CloseWebSocket only stops it, and other types are only logged.
        /// </summary>
        public void ConfigEventAction(object sender, ConfigEventArgs ev)
        {
            _log.Info(string.Format("TunDeviceHandler: Config Event type = {0}", ev.Type));

            if (ev.Type == ConfigEventType.LocalIP)
            {
                if (_isRunning)
                {
                    StopDevice();
                }

                StartDevice(ev.Settings);
            }
            else if (ev.Type == ConfigEventType.CloseWebSocket)
            {
                /* in case the ws does'n response "close" method.*/
                if (_isRunning)
                {
                    StopDevice();
                }
            }
        }

        /// <summary>
        /// Runs when the write completes. The event is set in both branches, so PacketEvent resumes
        /// even when EndWrite throws.
        /// </summary>
        private void WriteDataCallback(IAsyncResult asyncResult)
        {
            try
            {
                _Tun.EndWrite(asyncResult);
                System.Console.WriteLine("WriteDataCallback " + String.Format(" Thread ID is: {0}", Thread.CurrentThread.ManagedThreadId));
                _WaitObjectWrite.Set();
                PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Cleared, ServerLogicDefs.AlarmTunWriteSuccTxt);
            }
            catch (Exception ex)
            {
                _WaitObjectWrite.Set();
                PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Major, ServerLogicDefs.AlarmTunWriteErrTxt);
                _log.Warn(String.Format("TunDeviceHandler: WriteDataCallback unable end write. Err={0}", ex.Message));
            }
        }

        /// <summary>
        /// Stores the byte count, or 0 on failure, before setting the read event, so ReadDeviceJob
        /// reads a final value.
        /// </summary>
        private void ReadDataCallback(IAsyncResult asyncResult)
        {
            try
            {
                _BytesRead = _Tun.EndRead(asyncResult);
                System.Console.WriteLine("ReadDataCallback " + _BytesRead);
                _WaitObjectRead.Set();
                
                PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Cleared, ServerLogicDefs.AlarmTunReadSuccTxt);
            }
            catch (Exception ex)
            {
                _BytesRead = 0;
                _WaitObjectRead.Set();
                PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Major, ServerLogicDefs.AlarmTunReadErrTxt);
                _log.Warn(String.Format("TunDeviceHandler: ReadDataCallback unable end read. Err={0}", ex.Message));
            }
        }

        /// <summary>
        /// A failure inside EndRead is reported as a zero-byte read; a zero-byte
        /// read is skipped.
        /// </summary>
        static private void ReadDeviceJob(TunDeviceHandler handler)
        {
            // Each pass waits for one complete read.
            while (handler._isRunning)
            {
                try
                {
                    Object thisLock = 0;
                    // Reads at most TunReadBuffSize bytes into the shared buffer.
                    handler._Tun.BeginRead(handler._readBuffer, 0, ServerLogicDefs.TunReadBuffSize, handler._readCallback, thisLock);
                    handler._WaitObjectRead.WaitOne();

                    if(handler._BytesRead == 0)
                    {
                        continue;
                    }

                    // Queues only the filled part: a 60-byte read queues 60 bytes, whatever the
                    // buffer size.
                    handler.Enqueue(handler._readBuffer.SubArray(0, handler._BytesRead));

                    handler.PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Cleared, ServerLogicDefs.AlarmTunReadSuccTxt);
                }
                catch (Exception ex)
                {
                    // An exception from BeginRead or Enqueue raises a Major alarm, and the loop
                    // tries again while the device is still running.
                    handler.PublishAlarmEvent(AlarmEventType.TunDevice, ESeverityType.Major, ServerLogicDefs.AlarmTunReadErrTxt);
                    _log.Warn(String.Format("TunDeviceHandler: ReadDeviceJob unable to read from device. Err={0} at {1}", ex.Message, ex.StackTrace));
                }
            }
        }

        /// <summary>
        /// Walks the adapter class subkeys under HKLM, skipping Properties. When several match the
        /// ComponentId, the last one visited wins, and an empty string comes back when none match.
        /// </summary>
        string GetDeviceGuid()
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}", false);
            string[] sSubKeys = rk.GetSubKeyNames();
            string sGuid = "";

            foreach (string sSubKeyName in sSubKeys)
            {
                if (sSubKeyName == "Properties")
                {
                    continue;
                }

                RegistryKey rkNetName = rk.OpenSubKey(sSubKeyName, false);

                object componentId = rkNetName.GetValue("ComponentId");
                if (componentId != null && componentId.ToString() == "tap0901")
                {
                    sGuid = rkNetName.GetValue("NetCfgInstanceId").ToString();
                }
            }
            return sGuid;
        }

        /// <summary>
        /// Reads the connection's display Name for console output. Returns an empty string for an
        /// empty guid or a missing value.
        /// </summary>
        string HumanName(string guid)
        {
            if (guid != "")
            {
                object oHumanName = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + guid + "\\Connection", false).GetValue("Name");
                if (oHumanName != null)
                    return oHumanName.ToString();
            }
            return "";
        }

        /// <summary>
        /// Device type goes from bit 16 up, access at bit 14, function at bit 2, and method in the
        /// low two bits.
        /// </summary>
        uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
        }

        uint TAP_CONTROL_CODE(uint request, uint method)
        {
            return CTL_CODE(FILE_DEVICE_UNKNOWN, request, method, FILE_ANY_ACCESS);
        }

        /// <summary>
        /// Finds the adapter whose Description equals TunDeviceType and logs every available
        /// description when none matches. Returns true only when the shell call reports Success.
        /// </summary>
        bool SetLocalNetwork(string localIPAddress)
        {
            IEnumerable<NetworkAdaptersInfo> allNetworks = NetworkUtils.GetAllNetworkInfoInternal();

            NetworkAdaptersInfo adapterLocal = allNetworks.FirstOrDefault(a => a.Description == ServerLogicDefs.TunDeviceType);
            if (adapterLocal == null)
            {
                _log.Warn("TunDeviceHandler: Can't find a network adapter with Description: {0}", ServerLogicDefs.TunDeviceType);

                foreach (NetworkAdaptersInfo network in allNetworks)
                {
                    _log.Info("TunDeviceHandler: Available Description: {0}", network.Description);
                }

                return false;
            }

            return CmdShellNetworkFuncs.SetLocalIpAddress(adapterLocal.NetConnectionID, localIPAddress, ServerLogicDefs.LocalMask) == ErrorCodes.Success;
        }

        /// <summary>
        /// Posts the new address as JSON to the monitor agent URL from config. Send failures are
        /// logged, and the result is always true.
        /// </summary>
        private bool UpdateMonitorAboutIpAddress(string newAssignedIp)
        {
            // send a request to the monitor informing it the controller got new ip address from the ovoc   
            OvocControllerIp obj = new OvocControllerIp();
            obj.IpAddress = newAssignedIp;

            string url = string.Format(ServerLogicDefs.UrlRequestForAssignedIp, AppConfig.Instance.SystemConfig.monitorAgentUrl);
            string method = RestApiDefs.MethodPost;
            string body = JsonConvert.SerializeObject(obj);
            try
            {
                RestApiAccess.SendRestRequest(url, method, body, null);
            }
            catch (Exception)
            {
                _log.Warn("TunDeviceHandler: UpdateMonitorAboutIpAddress send request failed");
            }

            return true;
        }
    }
}
