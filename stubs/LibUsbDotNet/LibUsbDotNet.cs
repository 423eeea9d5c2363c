// Stand-in for LibUsbDotNet, which is not served here: only the members RC150USBThread and
// RC150USBLogThread call. A USB device is a subfolder of the folder named by the setting
// RMCA_USB_DEVICES, named like "VID_2CA3&PID_1020&MI_00" (its SymbolicName, Vid and Pid).
// An endpoint reader follows the file "ep01"/"ep02" of that folder as it grows; removing the
// folder unplugs the device.
using System.Globalization;
using System.Text.RegularExpressions;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None = 0,
        DeviceNotFound = -5,
        IoTimedOut = -16371,
    }

    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
        Ep02 = 0x82,
    }

    public class UsbRegistry
    {
        private readonly string m_folder;

        public int Vid { get; }
        public int Pid { get; }
        public string SymbolicName => Path.GetFileName(m_folder);

        internal UsbRegistry(string folder, int vid, int pid)
        {
            m_folder = folder;
            Vid = vid;
            Pid = pid;
        }

        public bool Open(out UsbDevice device)
        {
            device = Directory.Exists(m_folder) ? new UsbDevice(m_folder) : null;
            return device != null;
        }
    }
}

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    public class UsbDevice : IUsbDevice
    {
        private static readonly Regex sm_name = new Regex(@"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})");

        internal readonly string Folder;

        public bool IsOpen { get; private set; }

        internal UsbDevice(string folder)
        {
            Folder = folder;
            IsOpen = true;
        }

        public static List<UsbRegistry> AllDevices
        {
            get
            {
                var devices = new List<UsbRegistry>();
                string root = Environment.GetEnvironmentVariable("RMCA_USB_DEVICES");
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    return devices;
                }
                foreach (string folder in Directory.GetDirectories(root))
                {
                    Match m = sm_name.Match(Path.GetFileName(folder));
                    if (m.Success)
                    {
                        devices.Add(new UsbRegistry(folder,
                            int.Parse(m.Groups[1].Value, NumberStyles.HexNumber),
                            int.Parse(m.Groups[2].Value, NumberStyles.HexNumber)));
                    }
                }
                return devices;
            }
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpoint)
        {
            return new UsbEndpointReader(this, Path.Combine(Folder, "ep" + ((int)endpoint & 0x0F).ToString("D2")));
        }

        /// <summary>
        /// These three methods in this stub only report whether the device is still open.
        /// LibUsbDotNet sends the request to the device, and the call can fail there.
        /// </summary>
        public bool SetConfiguration(byte config) => IsOpen;

        public bool ClaimInterface(int interfaceID) => IsOpen;

        public bool ReleaseInterface(int interfaceID) => IsOpen;

        public bool Close()
        {
            IsOpen = false;
            return true;
        }

        /// <summary>
        /// Empty in this stub; in LibUsbDotNet it frees the library's USB backend.
        /// </summary>
        public static void Exit()
        {
        }
    }

    public class UsbEndpointReader
    {
        private readonly UsbDevice m_device;
        private readonly string m_file;
        private long m_offset;

        internal UsbEndpointReader(UsbDevice device, string file)
        {
            m_device = device;
            m_file = file;
        }

        // Waits up to timeout ms for bytes appended to the endpoint file.
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
            while (true)
            {
                if (!m_device.IsOpen || !Directory.Exists(m_device.Folder))
                {
                    return ErrorCode.DeviceNotFound;
                }
                if (File.Exists(m_file))
                {
                    using (var stream = new FileStream(m_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.Seek(m_offset, SeekOrigin.Begin);
                        transferLength = stream.Read(buffer, 0, buffer.Length);
                    }
                    if (transferLength > 0)
                    {
                        m_offset += transferLength;
                        return ErrorCode.None;
                    }
                }
                if (DateTime.Now >= deadline)
                {
                    return ErrorCode.IoTimedOut;
                }
                Thread.Sleep(5);
            }
        }
    }
}
