using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using TalriTia.Native.Interop;

namespace TalriTia.Native;

/// <summary>
/// Enumerates connected FIDO2 authenticators using fido_dev_info_manifest.
/// </summary>
public static class FidoDeviceEnumerator
{
    /// <summary>
    /// Returns every FIDO authenticator discovered by the manifest call.
    /// Allocates a native dev_info array, copies each entry's path/product/manufacturer
    /// into managed strings, and frees the native array in a finally block so nothing leaks.
    /// </summary>
    public static IReadOnlyList<DeviceEntry> EnumerateDevicePaths()
    {
        // The same count goes to allocation, manifest and free, so these three calls must keep
        // using one value.
        int maxDevices = FidoConstants.FIDO_MAX_DEVICES;

        nint devInfo = FidoNative.fido_dev_info_new((nuint)maxDevices);
        if (devInfo == nint.Zero)
            return Array.Empty<DeviceEntry>();

        try
        {
            int rc = FidoNative.fido_dev_info_manifest(devInfo, (nuint)maxDevices, out nuint actualCount);
            if (rc != FidoConstants.FIDO_OK || actualCount == 0)
                return Array.Empty<DeviceEntry>();

            var result = new List<DeviceEntry>((int)actualCount);
            for (nuint i = 0; i < actualCount; i++)
            {
                nint ptr = FidoNative.fido_dev_info_ptr(devInfo, i);
                // Null entries are skipped, so the result may hold fewer items than actualCount.
                if (ptr == nint.Zero) continue;

                // Marshal copies each string into managed memory here, because the native entries
                // they point into are released in the finally block.
                string path      = PtrToUtf8(FidoNative.fido_dev_info_path_ptr(ptr));
                // Only the product name has a readable fallback; a missing path or manufacturer
                // becomes an empty string.
                string product   = PtrToUtf8(FidoNative.fido_dev_info_product_string_ptr(ptr), "Unknown Device");
                string manufact  = PtrToUtf8(FidoNative.fido_dev_info_manufacturer_string_ptr(ptr));
                var    vendor    = FidoNative.fido_dev_info_vendor(ptr);
                var    productId = FidoNative.fido_dev_info_product(ptr);

                result.Add(new DeviceEntry(path, product, manufact, vendor, productId));
            }

            return result;
        }
        catch (Exception)
        {
            // Any exception yields an empty list, so callers cannot tell failure apart from no
            // keys attached.
            return Array.Empty<DeviceEntry>();
        }
        finally
        {
            // Always free, even if an exception occurred mid-enumeration.
            FidoNative.fido_dev_info_free(ref devInfo, (nuint)maxDevices);
        }
    }

    private static string PtrToUtf8(nint ptr, string fallback = "") =>
        ptr == nint.Zero ? fallback : Marshal.PtrToStringUTF8(ptr) ?? fallback;

    /// <summary>
    /// Returns true when the current process has Administrator privileges on Windows.
    /// Returns false on non-Windows platforms or if the check fails.
    /// </summary>
    private static bool IsRunningElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
