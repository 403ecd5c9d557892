using System;
using System.Runtime.InteropServices;

namespace DeviceManagement
{
    class SerialDevice
    {
        // Placeholders (the pid.codes test IDs), which the stand-in in stubs/ reports: put the
        // dongle's own USB IDs here.
        public const UInt16 DongleVID = 0x1209;
        public const UInt16 DonglePID = 0x0001;
        // GUID_DEVINTERFACE_COMPORT
        private static Guid ComPortInterface = new Guid("86E0D1E0-8089-11D0-9CE4-08003E301F73");

        public static bool Get_Virtual_SerialPort_Handle(ref USBDongleInfo _USBDongleInfo)
        {
            string devicePath = Find_Dongle_Path(null);
            if (devicePath == null) return false;
            // GENERIC_READ | GENERIC_WRITE, OPEN_EXISTING
            IntPtr handle = Win32.Kernel.CreateFile(devicePath, 0xC0000000, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle == new IntPtr(-1)) return false;
            // A read returns what has come within 500 ms, so an idle dongle gives a short read.
            Win32.COMMTIMEOUTS timeouts = new Win32.COMMTIMEOUTS();
            timeouts.ReadTotalTimeoutConstant = 500;
            Win32.Kernel.SetCommTimeouts(handle, ref timeouts);
            _USBDongleInfo = new USBDongleInfo(handle, devicePath.Split('#')[2], DongleVID, DonglePID);
            return true;
        }

        // The interface path of a present dongle (with that serial number, unless it is null), or
        // null. A path reads \\?\usb#vid_XXXX&pid_XXXX#serial number#{interface GUID}.
        public static string Find_Dongle_Path(string _SerialNumber)
        {
            string ids = String.Format("vid_{0:x4}&pid_{1:x4}", DongleVID, DonglePID);
            string devicePath = null;
            // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
            IntPtr deviceInfoSet = Win32.SetupApi.SetupDiGetClassDevs(ref ComPortInterface, IntPtr.Zero, IntPtr.Zero, 0x12);
            IntPtr detailData = Marshal.AllocHGlobal(1024);
            Win32.SP_DEVICE_INTERFACE_DATA interfaceData = new Win32.SP_DEVICE_INTERFACE_DATA();
            interfaceData.cbSize = Marshal.SizeOf(interfaceData);
            for (int i = 0; devicePath == null && Win32.SetupApi.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref ComPortInterface, i, ref interfaceData); i++)
            {
                // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W; the path follows it at byte 4.
                Marshal.WriteInt32(detailData, IntPtr.Size == 8 ? 8 : 6);
                if (Win32.SetupApi.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detailData, 1024, IntPtr.Zero, IntPtr.Zero))
                {
                    string path = Marshal.PtrToStringUni(detailData + 4);
                    string[] parts = path.Split('#');
                    if (parts.Length > 2 && parts[1].ToLower().StartsWith(ids) && (_SerialNumber == null || parts[2] == _SerialNumber)) devicePath = path;
                }
            }
            Marshal.FreeHGlobal(detailData);
            Win32.SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            return devicePath;
        }
    }

    class USBDongle
    {
        public static int NeedToRecaptureDongle(USBDongleInfo _USBDongleInfo)
        {
            if (_USBDongleInfo.DeviceHandle != IntPtr.Zero && SerialDevice.Find_Dongle_Path(_USBDongleInfo.SerialNumber) != null) return 0;
            return 1;
        }
    }
}
