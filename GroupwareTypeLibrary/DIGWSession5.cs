/*
 * Declares a late-bound COM dispatch interface for a session object, through which a caller logs
 * in and receives an Account, logs in as a named user, reads or sets a flag, and sets application
 * credentials. TypeIdentifier makes this an equivalence type: the runtime matches it to other
 * definitions of the same interface by its GUID and name, not by the assembly that declares it.
 */
using System;
using System.Reflection;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace GroupwareTypeLibrary
{
    [ComImport()]
    [DefaultMember("Name")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("952851AD-7C08-4281-893B-20B9097EB2BB")]
    [TypeIdentifier]
    public interface DIGWSession5
    {
        /// <summary>
        /// Every argument is an optional VARIANT, so a caller may pass a string, a number or
        /// nothing at all. The Account result comes back as a COM interface pointer that the
        /// runtime wraps.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610678282)]
        Account Login(
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object vUserID,
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object vCommandLine,
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object vPassword,
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object vWhenToPrompt,
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object vReserved);

        /// <summary>
        /// Unlike Login, the user ID is required and is passed as a BSTR, while the other four
        /// arguments stay optional VARIANTs.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610743808)]
        Account MultiLogin(
            [In] [MarshalAs(UnmanagedType.BStr)] string vUserID,
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object vCommandLine,
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object vPassword,
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object vWhenToPrompt,
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object vReserved);

        /// <summary>
        /// The getter and setter share one dispatch ID, so both address the same property on the
        /// COM object.
        /// </summary>
        bool MultiLoginAddressBookSupport { [MethodImpl(MethodImplOptions.PreserveSig)] [DispId(1610874880)] get; [MethodImpl(MethodImplOptions.PreserveSig)] [DispId(1610874880)] [param: In] set; }

        /// <summary>
        /// Both strings are passed as BSTRs, and nothing is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [DispId(1610874882)]
        void SetTrustedApplicationCredentials(
            [In] [MarshalAs(UnmanagedType.BStr)] string bstrAppName,
            [In] [MarshalAs(UnmanagedType.BStr)] string bstrKey);
    }
}
