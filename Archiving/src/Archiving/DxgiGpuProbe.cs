/*
 * Reports graphics hardware on Windows through two independent routes. GetAdapters creates a DXGI
 * factory and calls its adapter enumeration through a vtable slot until the not-found code ends
 * the list, converting each adapter description into a GpuAdapterInfo. ProbeCuda loads the CUDA
 * driver library at run time, binds its exports as delegates, initializes the driver and reads
 * per-device properties, turning failures other than OutOfMemoryException into a status and
 * message. Native handles are released in finally blocks, and both routes share FormatLuid so
 * LUIDs come out as the same hex string.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Jalrinix.Core;

namespace Archiving;

internal sealed class DxgiGpuProbe : IGpuProbe
{
    private const uint SoftwareAdapterFlag = 2;
    /// <summary>
    /// Caps both the DXGI enumeration loop and the CUDA device count that is accepted, so neither
    /// loop can run unbounded.
    /// </summary>
    private const int MaxDevices = 1024;
    /// <summary>
    /// Returned by the enumeration once the index passes the last adapter. It marks the normal end
    /// of the list, not an error.
    /// </summary>
    private const int DxgiErrorNotFound = unchecked((int)0x887a0002);
    /// <summary>
    /// A cuInit result with this value becomes NoDevices rather than Failed.
    /// </summary>
    private const int CudaErrorNoDevice = 100;

    public IReadOnlyList<GpuAdapterInfo> GetAdapters()
    {
        // Off Windows the result is an empty list, not an exception.
        if (!OperatingSystem.IsWindows()) return Array.Empty<GpuAdapterInfo>();
        var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        nint factory = 0;
        try
        {
            // A failed creation throws here, and the outer finally releases the factory only when
            // the pointer is non-zero.
            Marshal.ThrowExceptionForHR(CreateDxgiFactory1(ref iid, out factory));
            if (factory == 0) throw new InvalidOperationException(CultureHelper.Localize("Factory DXGI non creata.", "DXGI factory was not created."));
            // Resolved once from the factory's vtable and reused for every index.
            var enumAdapters = GetVirtualMethod<EnumAdaptersProc>(factory, 12);
            var result = new List<GpuAdapterInfo>();
            for (uint i = 0; i < MaxDevices; i++)
            {
                nint adapter = 0;
                try
                {
                    var hr = enumAdapters(factory, i, out adapter);
                    // Returning here still runs both finally blocks, so the current adapter (if
                    // any) and the factory are released.
                    if (hr == DxgiErrorNotFound) return result;
                    Marshal.ThrowExceptionForHR(hr);
                    if (adapter == 0) throw new InvalidOperationException(CultureHelper.Localize("Adapter DXGI non creato.", "DXGI adapter was not created."));
                    var getDesc = GetVirtualMethod<GetAdapterDescProc>(adapter, 10);
                    Marshal.ThrowExceptionForHR(getDesc(adapter, out var desc));
                    // The fixed-size description field is trimmed of trailing NUL characters. A
                    // null field becomes a localized placeholder name.
                    var name = desc.Description?.TrimEnd('\0') ?? CultureHelper.Localize("GPU senza nome", "Unnamed GPU");
                    // The signed high part of the LUID is reinterpreted as unsigned, so a negative
                    // value prints as its two's-complement hex.
                    result.Add(new GpuAdapterInfo(FormatLuid(desc.Luid.LowPart, (uint)desc.Luid.HighPart), name, GetVendorName(desc.VendorId), desc.VendorId, desc.DeviceId, (ulong)desc.DedicatedVideoMemory, (ulong)desc.SharedSystemMemory, (desc.Flags & SoftwareAdapterFlag) != 0));
                }
                finally { if (adapter != 0) Marshal.Release(adapter); }
            }
            // Reached only if all MaxDevices indices were returned without the not-found code.
            throw new InvalidOperationException(CultureHelper.Localize("Enumerazione adapter DXGI non terminata.", "DXGI adapter enumeration did not terminate."));
        }
        finally { if (factory != 0) Marshal.Release(factory); }
    }

    public GpuProbeResult ProbeCuda()
    {
        if (!OperatingSystem.IsWindows()) return EmptyResult(GpuProbeStatus.UnsupportedPlatform, null, CultureHelper.Localize("Il driver CUDA è interrogato solo su Windows.", "The CUDA driver is probed on Windows only."));
        // The handle is passed by ref to GetExport and freed in the finally when non-zero, which
        // covers every early return.
        NativeLibraryHandle library = new();
        int? driverVersion = null;
        try
        {
            // Only System32 is searched for the CUDA driver library; if it is not found there, the result
            // is DriverMissing rather than an exception.
            if (!NativeLibrary.TryLoad("nvcuda.dll", typeof(DxgiGpuProbe).Assembly, DllImportSearchPath.System32, out library.Handle)) return EmptyResult(GpuProbeStatus.DriverMissing, null, CultureHelper.Localize("Driver CUDA non disponibile: nvcuda.dll non trovato.", "The CUDA driver is unavailable: nvcuda.dll was not found."));
            // GetExport throws when a required export is missing, and the outer catch turns that
            // into a Failed result.
            var initialize = GetExport<InitProc>("cuInit", ref library);
            var getDriverVersion = GetExport<GetVersionProc>("cuDriverGetVersion", ref library);
            var getCount = GetExport<GetCountProc>("cuDeviceGetCount", ref library);
            var getDevice = GetExport<GetDeviceProc>("cuDeviceGet", ref library);
            var getName = GetExport<GetNameProc>("cuDeviceGetName", ref library);
            AttributeQuery attributes;
            attributes.Query = GetExport<GetAttributeProc>("cuDeviceGetAttribute", ref library);
            var getTotalMemory = GetExport<GetMemoryProc>("cuDeviceTotalMem_v2", ref library);
            // This export is optional: if it is absent, getLuid stays null and each device is reported
            // without a LUID.
            var getLuid = NativeLibrary.TryGetExport(library.Handle, "cuDeviceGetLuid", out var luidExport) ? Marshal.GetDelegateForFunctionPointer<GetLuidProc>(luidExport) : null;

            // The driver version is kept only when the call succeeds and yields a positive value;
            // otherwise it stays null in every result.
            if (getDriverVersion(out var version) == 0 && version > 0) driverVersion = version;
            // cuInit runs after the version query, so NoDevices and Failed results can still carry
            // the driver version.
            var initResult = initialize(0);
            if (initResult == CudaErrorNoDevice) return EmptyResult(GpuProbeStatus.NoDevices, driverVersion, CultureHelper.Localize("CUDA non segnala dispositivi.", "CUDA reports no devices."));
            Check(initResult, "cuInit");
            Check(getCount(out var count), "cuDeviceGetCount");
            // A negative count or one above MaxDevices is rejected before any list is sized or
            // looped over.
            if (count < 0 || count > MaxDevices) throw new InvalidOperationException(CultureHelper.Localize("CUDA ha riportato un conteggio dispositivi non valido.", "CUDA returned an invalid device count."));
            if (count == 0) return EmptyResult(GpuProbeStatus.NoDevices, driverVersion, CultureHelper.Localize("CUDA non segnala dispositivi.", "CUDA reports no devices."));
            var devices = new List<GpuDevice>();
            var warnings = new List<string>();
            // One handle struct is reused for every device and overwritten by cuDeviceGet on each
            // pass.
            DeviceHandle handle = default;
            // Each device is read on its own. A failure adds a warning and the loop continues with
            // the next ordinal.
            for (var device = 0; device < count; device++)
            {
                try
                {
                    Check(getDevice(out handle.Value, device), "cuDeviceGet");
                    // The name text stops at the first zero byte, or the whole buffer is decoded
                    // when there is no terminator.
                    var nameBuffer = new byte[256];
                    Check(getName(nameBuffer, nameBuffer.Length, handle.Value), "cuDeviceGetName");
                    var index = Array.IndexOf(nameBuffer, (byte)0);
                    var deviceName = System.Text.Encoding.UTF8.GetString(nameBuffer, 0, index < 0 ? nameBuffer.Length : index);
                    var computeCapabilityMajor = GetAttribute(75, ref attributes, ref handle);
                    var computeCapabilityMinor = GetAttribute(76, ref attributes, ref handle);
                    var multiprocessorCount = GetAttribute(16, ref attributes, ref handle);
                    var computeMode = GetAttribute(20, ref attributes, ref handle);
                    Check(getTotalMemory(out var totalMemory, handle.Value), "cuDeviceTotalMem_v2");
                    string? luid = null;
                    if (getLuid is not null)
                    {
                        var luidBuffer = new byte[8];
                        // A successful call that leaves all eight bytes at zero is treated as
                        // giving no LUID.
                        if (getLuid(luidBuffer, out var nodeMask, handle.Value) == 0 && luidBuffer.Any(static value => value != 0))
                        {
                            luid = FormatLuid(BinaryPrimitives.ReadUInt32LittleEndian(luidBuffer), BinaryPrimitives.ReadUInt32LittleEndian(luidBuffer.AsSpan(4)));
                        }
                    }
                    // The loop ordinal, not the driver handle, is stored as the device index. A
                    // compute mode equal to 2 sets the final flag.
                    devices.Add(new GpuDevice(device, deviceName, luid, computeCapabilityMajor, computeCapabilityMinor, (ulong)totalMemory, multiprocessorCount, computeMode == 2));
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    warnings.Add(CultureHelper.Localize($"Proprietà del dispositivo CUDA {device} non lette: {exception.Message}", $"CUDA device {device} properties could not be read: {exception.Message}"));
                }
            }
            // The status is Available when at least one device was read, even if others failed;
            // warnings are joined with spaces, or null when there are none.
            return new GpuProbeResult(devices.Count > 0 ? GpuProbeStatus.Available : GpuProbeStatus.Failed, driverVersion, Array.AsReadOnly(devices.ToArray()), warnings.Count == 0 ? null : string.Join(" ", warnings));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return EmptyResult(GpuProbeStatus.Failed, driverVersion, exception.Message); }
        finally { if (library.Handle != 0) NativeLibrary.Free(library.Handle); }
    }

    /// <summary>
    /// Every device-less result uses a read-only empty array together with the given message.
    /// </summary>
    private static GpuProbeResult EmptyResult(GpuProbeStatus status, int? driverVersion, string message) => new(status, driverVersion, Array.AsReadOnly(Array.Empty<GpuDevice>()), message);
    /// <summary>
    /// Any nonzero native code throws with the function name and code, e.g. a return of 999 from
    /// cuInit gives "cuInit failed (999)."
    /// </summary>
    private static void Check(int result, string function) { if (result != 0) throw new InvalidOperationException(CultureHelper.Localize($"{function} fallito ({result}).", $"{function} failed ({result}).")); }
    /// <summary>
    /// High part first, each as eight lowercase hex digits. For example, low 0x1234 and high 0x1
    /// give "0000000100001234".
    /// </summary>
    private static string FormatLuid(uint lowPart, uint highPart) => $"{highPart:x8}{lowPart:x8}";
    /// <summary>
    /// Unlisted vendor IDs fall back to "VEN_" plus four hex digits, so 0x1af4 gives "VEN_1af4".
    /// </summary>
    private static string GetVendorName(uint vendorId)
        => vendorId switch { 0x10de => "NVIDIA", 0x1002 or 0x1022 => "AMD", 0x8086 => "Intel", 0x1414 => Resources.StringTable.GetString522(), 0x106b => Resources.StringTable.GetString523(), _ => $"VEN_{vendorId:x4}" };
    /// <summary>
    /// Reads the vtable pointer stored at the start of the object, then the function pointer at
    /// slot times pointer size. The checked multiplication throws instead of wrapping on overflow.
    /// </summary>
    private static T GetVirtualMethod<T>(nint instance, int slot) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), checked(slot * nint.Size)));
    /// <summary>
    /// Throws when the export is absent, unlike the TryGetExport used for the optional LUID export.
    /// </summary>
    private static T GetExport<T>(string name, ref NativeLibraryHandle library) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library.Handle, name));

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CreateDxgiFactory1(ref Guid riid, out nint factory);

    /// <summary>
    /// Throws through Check on a nonzero code, so one unreadable attribute drops the whole device
    /// into the warnings.
    /// </summary>
    private static int GetAttribute(int attribute, ref AttributeQuery attributes, ref DeviceHandle device)
    {
        Check(attributes.Query(out var value, attribute, device.Value), "cuDeviceGetAttribute");
        return value;
    }

    /// <summary>
    /// Low part unsigned and high part signed, matching how GetAdapters reads and converts them.
    /// </summary>
    private struct AdapterLuid
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// Marshalled by value from native memory, so the field order, sizes and the 128-character
    /// inline description must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSystemId;
        public uint Revision;
        /// <summary>
        /// Pointer-sized, so the struct layout differs between 32-bit and 64-bit processes.
        /// </summary>
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public AdapterLuid Luid;
        public uint Flags;
    }

    /// <summary>
    /// Holds the library handle so GetExport can take it by ref while the finally still sees the
    /// same value.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct NativeLibraryHandle
    {
        public nint Handle;
    }

    /// <summary>
    /// Holds the attribute delegate that GetAttribute receives by ref.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct AttributeQuery
    {
        public GetAttributeProc Query;
    }

    /// <summary>
    /// Receives the device handle written by cuDeviceGet and is read by each later per-device call.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct DeviceHandle
    {
        public int Value;
    }

    /// <summary>
    /// Each delegate must match the native export or vtable entry it is bound to. In the two vtable
    /// delegates, the first argument is the object pointer itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int EnumAdaptersProc(nint factory, uint index, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetAdapterDescProc(nint adapter, out AdapterDescription description);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int InitProc(uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetVersionProc(out int version);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetCountProc(out int count);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetDeviceProc(out int device, int ordinal);
    /// <summary>
    /// The caller allocates the buffer and passes its length. [Out] copies the native writes back
    /// into the managed array.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetNameProc([Out] byte[] name, int length, int device);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetAttributeProc(out int value, int attribute, int device);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetMemoryProc(out nuint bytes, int device);
    /// <summary>
    /// Fills eight bytes that the probe reads as two little-endian uint halves. The node mask is
    /// received but not used.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetLuidProc([Out] byte[] luid, out uint nodeMask, int device);
}
