/*
 * Declares managed views of COM automation interfaces and enums so .NET code can call an external
 * COM object model through IDispatch. Each interface carries ComImport and a fixed GUID, and every
 * member is reached by its DispId, not by its order in the declaration. The enum values must equal
 * the server's numeric constants.
 */
namespace Inventor
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [Guid("B0E8CB6F-9451-4AFC-B8D3-A157ACDCBB0F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface LinearGeneralDimension
    {
        /// <summary>
        /// The getter is dispatched by this DispId, so changing the number would call a different
        /// server member.
        /// </summary>
        [DispId(117454850)]
        double ModelValue { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(117454850)] get; }
    }

    [ComImport]
    [Guid("2FA1D3CF-EAFF-4D47-9E13-E5B074C1565C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface MassProperties
    {
        /// <summary>
        /// Volume and Mass have setters, while Area is get-only.
        /// </summary>
        [DispId(50366209)]
        double Volume { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(50366209)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(50366209)] set; }
        [DispId(50366210)]
        double Area { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(50366210)] get; }
        [DispId(50366211)]
        double Mass { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(50366211)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(50366211)] set; }
    }

    [ComImport]
    [Guid("CB69F171-558E-11D3-B793-0060B0F159EF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("GetMatrixData")]
    public interface Matrix
    {
        /// <summary>
        /// DispId 0 makes this the default member, matching the DefaultMember attribute, and the
        /// array passes In/Out by reference so the server can fill it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(0)]
        void GetMatrixData([In, Out] ref Array Cells);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(67110974)]
        void SetTranslation([In, MarshalAs(UnmanagedType.Interface)] Vector Translation, [In] bool ResetRotation = false);
    }

    [ComImport]
    [Guid("6939FFDD-BA10-11D2-B779-0060B0F159EF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Item")]
    public interface ObjectCollection : IEnumerable
    {
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(2130706446)]
        void Add([In, MarshalAs(UnmanagedType.IDispatch)] object Object);
    }

    [Guid("6BA435D1-BBD6-11D4-8DE6-0010B541CAA8")]
    public enum IOMechanismEnum
    {
        /// <summary>
        /// All values are non-zero, so an uninitialized field (0) matches no named member.
        /// </summary>
        kUnspecifiedIOMechanism = 0x3301,
        kDataDropIOMechanism = 0x3302,
        kFileBrowseIOMechanism = 0x3303,
        kPasteSpecialIOMechanism = 0x3304,
    }

    [Guid("FB1A5ACC-3359-4D0E-9F68-6F504DA82883")]
    public enum InterfaceStyleEnum
    {
        /// <summary>
        /// As above, 0 is not a defined style.
        /// </summary>
        kRibbonInterface = 0x15701,
        kClassicInterface = 0x15702,
    }
}
