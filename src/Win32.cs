/*
 * Declares the kernel32 and setupapi calls, and the structs they exchange, used to find the
 * dongle's COM port interface and talk to it. The structs use sequential layout so their fields
 * line up with the native definitions, and the Unicode entry points take .NET strings as UTF-16.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32
{
    [StructLayout(LayoutKind.Sequential)]
    struct OVERLAPPED
    {
        public IntPtr Internal;
        public IntPtr InternalHigh;
        public int Offset;
        public int OffsetHigh;
        public IntPtr hEvent;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct COMMTIMEOUTS
    {
        public int ReadIntervalTimeout;
        public int ReadTotalTimeoutMultiplier;
        public int ReadTotalTimeoutConstant;
        public int WriteTotalTimeoutMultiplier;
        public int WriteTotalTimeoutConstant;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SP_DEVICE_INTERFACE_DATA
    {
        /// <summary>
        /// Must hold the struct's own size before enumeration: 32 bytes on 64-bit, 28 on 32-bit.
        /// </summary>
        public int cbSize;
        public Guid InterfaceClassGuid;
        public int Flags;
        public IntPtr Reserved;
    }

    class Kernel
    {
        /// <summary>
        /// Returns INVALID_HANDLE_VALUE, -1, on failure, which Get_Virtual_SerialPort_Handle tests
        /// for.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFile(string fileName, UInt32 desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll")]
        public static extern int SetCommTimeouts(IntPtr handle, ref COMMTIMEOUTS commTimeouts);

        /// <summary>
        /// Returns nonzero on success. numberOfBytesRead can come back short when the timeout ends
        /// the read.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int ReadFile(IntPtr handle, IntPtr buffer, int numberOfBytesToRead, ref int numberOfBytesRead, ref OVERLAPPED overlapped);

        [DllImport("kernel32.dll")]
        public static extern int WriteFile(IntPtr handle, IntPtr buffer, int numberOfBytesToWrite, ref int numberOfBytesWritten, ref OVERLAPPED overlapped);

        [DllImport("kernel32.dll")]
        public static extern int PurgeComm(IntPtr handle, int flags);
    }

    class SetupApi
    {
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode)]
        public static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);

        /// <summary>
        /// Returns false once memberIndex passes the last interface, which ends Find_Dongle_Path's
        /// loop.
        /// </summary>
        [DllImport("setupapi.dll")]
        public static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        /// <summary>
        /// requiredSize and deviceInfoData may be IntPtr.Zero; the caller passes a fixed 1024-byte
        /// buffer instead.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode)]
        public static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, IntPtr requiredSize, IntPtr deviceInfoData);

        [DllImport("setupapi.dll")]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
    }
}
