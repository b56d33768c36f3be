using System.Runtime.InteropServices;
using MagSharp.Connections;

namespace MagSharp.Scanning;

/// <summary>
/// Finds printers on USB. UsbConnection opens Windows device interface paths, so on other systems
/// there are none.
/// </summary>
public static class UsbScanner
{
    /// <summary>
    /// GUID_DEVINTERFACE_USBPRINT: the device interface class of USB printers.
    /// </summary>
    private static Guid usbPrintInterface = new("28d78fad-5a12-11d1-ae5b-0000f803a8c2");

    private const uint DigcfPresent = 0x02;
    private const uint DigcfDeviceInterface = 0x10;

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    [StructLayout(LayoutKind.Sequential)]
    private struct SpDeviceInterfaceData
    {
        public int CbSize;
        public Guid InterfaceClassGuid;
        public int Flags;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(
        ref Guid classGuid,
        IntPtr enumerator,
        IntPtr hwndParent,
        uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(
        IntPtr deviceInfoSet,
        IntPtr deviceInfoData,
        ref Guid interfaceClassGuid,
        uint memberIndex,
        ref SpDeviceInterfaceData deviceInterfaceData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(
        IntPtr deviceInfoSet,
        ref SpDeviceInterfaceData deviceInterfaceData,
        IntPtr deviceInterfaceDetailData,
        int deviceInterfaceDetailDataSize,
        out int requiredSize,
        IntPtr deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>
    /// Each connected USB printer, initialized; devices that do not answer are left out.
    /// </summary>
    public static async Task<List<Printer>> GetUsbDevices()
    {
        var printers = new List<Printer>();
        if (!OperatingSystem.IsWindows())
        {
            return printers;
        }

        foreach (var path in GetDevicePaths())
        {
            try
            {
                var printer = new Printer(new UsbConnection(path));
                await printer.Initialize().WaitAsync(ProbeTimeout);
                printers.Add(printer);
            }
            catch
            {
                // Not a printer that speaks PRN, or busy.
            }
        }

        return printers;
    }

    private static List<string> GetDevicePaths()
    {
        var paths = new List<string>();
        var deviceInfoSet = SetupDiGetClassDevs(ref usbPrintInterface, IntPtr.Zero, IntPtr.Zero,
            DigcfPresent | DigcfDeviceInterface);
        if (deviceInfoSet == IntPtr.Zero || deviceInfoSet == new IntPtr(-1))
        {
            return paths;
        }

        try
        {
            var interfaceData = new SpDeviceInterfaceData { CbSize = Marshal.SizeOf<SpDeviceInterfaceData>() };
            for (uint i = 0; SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref usbPrintInterface, i, ref interfaceData); i++)
            {
                SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out var size, IntPtr.Zero);
                if (size == 0)
                {
                    continue;
                }

                var detail = Marshal.AllocHGlobal(size);
                try
                {
                    // SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize is the size of the fixed part
                    // (8 on 64-bit, 6 on 32-bit), followed by the path as UTF-16.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detail, size, out _, IntPtr.Zero))
                    {
                        paths.Add(Marshal.PtrToStringUni(detail + 4)!);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(deviceInfoSet);
        }

        return paths;
    }
}
