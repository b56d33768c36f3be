/*
 * Writes PRN bytes to a Windows device path opened through kernel32 CreateFile, and can read one
 * reply back. A static semaphore per address string lets only one call at a time use a device,
 * across all instances. Each call opens, uses and closes its own handle and writes in 4096-byte
 * chunks. Failures, including an invalid handle, are rethrown as PrinterConnectionException.
 * SendPrintPrn behaves the same as SendPrn.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MagSharp.Connections;

public class UsbConnection : IConnection
{
    /// <summary>
    /// Keyed by Address exactly as given. Instances with the same string share one semaphore of
    /// count 1, so their calls run one after another.
    /// </summary>
    private static ConcurrentDictionary<string, SemaphoreSlim> addressSemaphores = new();
    private const uint GenericRead            = 0x80000000;
    private const uint GenericWrite           = 0x40000000;
    private const uint OpenExisting           = 3;
    private const uint FileFlagOverlapped     = 0x40000000;

    [DllImport(
        "kernel32.dll",
        CharSet = CharSet.Auto,
        SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    public string Address { get; }

    public UsbConnection(string address)
    {
        Address = address;
    }

    public async Task SendPrn(byte[] prn)
    {
        var semaphore = addressSemaphores.GetOrAdd(Address,
            _ => new SemaphoreSlim(1, 1));

        await semaphore.WaitAsync();

        try
        {
            using var deviceHandle = OpenDevice(Address);
            using var deviceStream = new FileStream(deviceHandle, FileAccess.Write);

            var chunkSize = 4096;

            // For example, a 10000-byte PRN is written as 4096, 4096 and 1808 bytes. An empty
            // array writes nothing.
            for (var i = 0; i < prn.Length; i += chunkSize)
            {
                var remaining = Math.Min(chunkSize, prn.Length - i);
                await deviceStream.WriteAsync(prn, i, remaining);
            }
        }
        catch (Exception ex)
        {
            throw new PrinterConnectionException("Failed to send PRN to UsbPrinter. " + ex.Message);
        }
        finally
        {
            // Released in finally, so a failed open or write does not leave later calls on this
            // address waiting.
            semaphore.Release();
        }
    }

    public async Task<byte[]> SendPrnAndGetResponse(byte[] prn, int bufferSize = 1024)
    {
        var semaphore = addressSemaphores.GetOrAdd(Address, _ => new SemaphoreSlim(1, 1));

        await semaphore.WaitAsync();

        try
        {
            using var deviceHandle = OpenDevice(Address);
            using var deviceStream = new FileStream(deviceHandle, FileAccess.ReadWrite);

            var chunkSize = 4096;

            for (var i = 0; i < prn.Length; i += chunkSize)
            {
                var remaining = Math.Min(chunkSize, prn.Length - i);
                await deviceStream.WriteAsync(prn, i, remaining);
            }

            var buffer = new byte[bufferSize];

            // Only one read is made, so the reply is whatever arrives in that read, capped at
            // bufferSize. Take drops the unused tail of the buffer.
            var bytesRead = await deviceStream.ReadAsync(buffer);

            return buffer.Take(bytesRead).ToArray();
        }
        catch (Exception ex)
        {
            throw new PrinterConnectionException("Failed to send PRN to UsbPrinter. " + ex.Message);
        }
        finally
        {
            semaphore.Release();
        }
    }

    private static SafeFileHandle OpenDevice(string devicePath)
    {
        // Asks for read and write access even for write-only sends. Share mode 0 requests
        // exclusive access.
        var deviceHandle = CreateFile(
            devicePath,
            GenericRead | GenericWrite,
            0,
            IntPtr.Zero,
            OpenExisting,
            FileFlagOverlapped,
            IntPtr.Zero);

        if (deviceHandle.IsInvalid)
        {
            // A plain Exception carrying the Win32 error code. The public methods wrap it in
            // PrinterConnectionException.
            throw new Exception($"USB SafeFileHandle invalid: {Marshal.GetLastWin32Error()}");
        }

        return deviceHandle;
    }

    public async Task SendPrintPrn(byte[] prn)
    {
        await this.SendPrn(prn);
    }
}
