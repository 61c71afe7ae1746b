/*
 * Maps a GDI display device name to the DXGI adapter and output positions for that display, plus
 * its desktop size. Find creates a DXGI factory and walks each adapter, then each of that
 * adapter's outputs, reading every output's description and comparing its DeviceName
 * case-insensitively. The first match becomes a Location; no match, a failed HRESULT at creation,
 * or any exception yields null. Each COM wrapper is released in a finally, innermost first, so an
 * early return still frees the output, the adapter and the factory. The private interfaces mirror
 * the native vtable layouts so that calls reach the right slots.
 */
using System.Runtime.InteropServices;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// ddagrab indexes outputs in DXGI enumeration order, but GDI indexes monitors by its own
/// device names. On a multi-adapter machine the two orders can disagree, so a GDI device
/// name is matched against each DXGI output's DeviceName to find the adapter/output pair.
/// </summary>
public static class DisplayOutputs
{
    /// <summary>
    /// The return value is an HRESULT; Find treats any nonzero value as failure.
    /// </summary>
    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object factory);

    // Every COM wrapper is released by an explicit ReleaseComObject rather than being left
    // to the GC finaliser.
    public static Location? Find(string gdiDeviceName)
    {
        // Declared outside the try so the outer finally can release the factory even when
        // enumeration throws.
        object? factory = null;
        try
        {
            var riid = typeof(IDXGIFactory1).GUID;
            if (CreateDXGIFactory1(ref riid, out factory) != 0 || factory is not IDXGIFactory1 f)
                return null;

            // The loop stops at the first nonzero HRESULT or null adapter, so ai counts
            // consecutive enumeration positions and is returned as AdapterIndex.
            for (uint ai = 0; f.EnumAdapters1(ai, out var a) == 0 && a is not null; ai++)
            {
                try
                {
                    for (uint oi = 0; a.EnumOutputs(oi, out var o) == 0 && o is not null; oi++)
                    {
                        try
                        {
                            // An output whose description can't be read is skipped, and continue
                            // still runs the finally that releases it.
                            if (o.GetDesc(out var desc) != 0) continue;
                            if (!string.Equals(desc.DeviceName, gdiDeviceName, StringComparison.OrdinalIgnoreCase))
                                continue;
                            // The size comes from the desktop rectangle; Left=1920, Right=4480,
                            // Top=0, Bottom=1440 gives 2560 × 1440.
                            return new Location((int)ai, (int)oi,
                                desc.DesktopCoordinates.Right - desc.DesktopCoordinates.Left,
                                desc.DesktopCoordinates.Bottom - desc.DesktopCoordinates.Top);
                        }
                        finally { Marshal.ReleaseComObject(o); }
                    }
                }
                finally { Marshal.ReleaseComObject(a); }
            }
        }
        catch (Exception ex)
        {
            // The error is only logged, and control falls through to the null return.
            System.Diagnostics.Trace.WriteLine($"[DisplayOutputs] DXGI enumeration failed: {ex}");
        }
        finally
        {
            if (factory is not null) Marshal.ReleaseComObject(factory);
        }
        return null;
    }

    public sealed record Location(int AdapterIndex, int OutputIndex, int Width, int Height);

    // ----- DXGI (the vtable calls are declared here) -----

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DxgiOutputDesc
    {
        /// <summary>
        /// DeviceName is a fixed inline array of 32 UTF-16 characters; with CharSet.Unicode,
        /// ByValTStr reads it as a string.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public Rect DesktopCoordinates;
        public int AttachedToDesktop;
        public int Rotation;
        public nint Monitor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// The methods follow the native vtable order after IUnknown; the unused ones are declared only
    /// so that EnumOutputs lands in its slot, so the order must not change.
    /// </summary>
    [ComImport, Guid("29038F61-3839-4626-91FD-086879011A05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        [PreserveSig] int SetPrivateData(ref Guid name, uint dataSize, nint data);
        [PreserveSig] int SetPrivateDataInterface(ref Guid name, nint unknown);
        [PreserveSig] int GetPrivateData(ref Guid name, ref uint dataSize, nint data);
        [PreserveSig] int GetParent(ref Guid riid, out nint parent);
        [PreserveSig] int EnumOutputs(uint index, out IDXGIOutput output);
    }

    [ComImport, Guid("770AAE78-F26F-4DBA-A829-253C83D1B387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        [PreserveSig] int SetPrivateData(ref Guid name, uint dataSize, nint data);
        [PreserveSig] int SetPrivateDataInterface(ref Guid name, nint unknown);
        [PreserveSig] int GetPrivateData(ref Guid name, ref uint dataSize, nint data);
        [PreserveSig] int GetParent(ref Guid riid, out nint parent);
        [PreserveSig] int EnumAdapters(uint index, out nint adapter);
        [PreserveSig] int MakeWindowAssociation(nint window, uint flags);
        [PreserveSig] int GetWindowAssociation(out nint window);
        [PreserveSig] int CreateSwapChain(nint device, nint desc, out nint swapChain);
        [PreserveSig] int CreateSoftwareAdapter(nint module, out nint adapter);
        /// <summary>
        /// EnumAdapters1 sits after every IDXGIFactory method above it, which is why all of those
        /// are declared.
        /// </summary>
        [PreserveSig] int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
        [PreserveSig] int IsCurrent();
    }

    [ComImport, Guid("AE02EEDB-C735-4690-8D52-5A8DC20213AA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIOutput
    {
        [PreserveSig] int SetPrivateData(ref Guid name, uint dataSize, nint data);
        [PreserveSig] int SetPrivateDataInterface(ref Guid name, nint unknown);
        [PreserveSig] int GetPrivateData(ref Guid name, ref uint dataSize, nint data);
        [PreserveSig] int GetParent(ref Guid riid, out nint parent);
        [PreserveSig] int GetDesc(out DxgiOutputDesc desc);
    }
}
