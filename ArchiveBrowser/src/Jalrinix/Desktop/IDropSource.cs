/*
 * Declares the OLE drop-source interface, based on IUnknown, that the drag loop calls back while a
 * drag runs. Each method returns a raw HRESULT.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Jalrinix.Desktop;

[ComVisible(true)]
[Guid("00000121-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDropSource
{
    /// <summary>
    /// The return value tells the loop whether to continue, drop or cancel.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int QueryContinueDrag(
        [MarshalAs(UnmanagedType.Bool)] bool escapePressed,
        uint keyState);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GiveFeedback(uint effect);
}
