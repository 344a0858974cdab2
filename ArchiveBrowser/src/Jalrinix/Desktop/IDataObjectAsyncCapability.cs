/*
 * Declares a COM interface, found by its Guid and based on IUnknown, that lets a data object say
 * whether it supports asynchronous transfer and track one operation from start to end. PreserveSig
 * keeps each method returning its HRESULT as an int instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Jalrinix.Desktop;

[ComVisible(true)]
[Guid("3D8B0590-F691-11D2-8EA9-006097DF5BD4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDataObjectAsyncCapability
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetAsyncMode([MarshalAs(UnmanagedType.Bool)] bool enabled);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetAsyncMode([MarshalAs(UnmanagedType.Bool)] out bool enabled);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StartOperation(nint reserved);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int InOperation([MarshalAs(UnmanagedType.Bool)] out bool active);

    /// <summary>
    /// The result argument is an HRESULT for the finished operation, and effects holds the
    /// drop-effect flags that were applied.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int EndOperation(int result, nint reserved, uint effects);
}
