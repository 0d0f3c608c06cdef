/*
 * Declares a COM-visible mailbox list contract in which every member carries explicit marshaling,
 * so native callers see VARIANT_BOOL results, 32-bit integers, wide-string inputs and BSTR
 * outputs. GetCount and GetItemByIndex form an indexed pair that yields four strings per entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Exchange list wrapper interface
    //--
    [Guid("01BEE51A-FD74-4ddc-9A18-D141BB9CEFF5")]
    [ComVisible(true)]
    public interface IExchangeMailboxList
    {
        /// <summary>
        /// VariantBool maps true to -1 and false to 0 on the COM side, unlike the four-byte BOOL
        /// used with platform invoke.
        /// </summary>
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool GetMailboxList();

        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool GetSameDBMailboxList([MarshalAs(UnmanagedType.LPWStr)] String strMailboxName);

        [return: MarshalAs(UnmanagedType.I4)]
        Int32 GetCount();

        /// <summary>
        /// The four BSTR out strings are allocated by the callee and owned by the caller, so a
        /// native client must free each one.
        /// </summary>
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool GetItemByIndex(
                [MarshalAs(UnmanagedType.I4)] Int32 index,
                [MarshalAs(UnmanagedType.BStr), Out] out String strDisplayName,
                [MarshalAs(UnmanagedType.BStr), Out] out String strLdapDN,
                [MarshalAs(UnmanagedType.BStr), Out] out String strExchangeDN,
                [MarshalAs(UnmanagedType.BStr), Out] out String strSmtpAddress);

        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool GetMountedServer(
                [MarshalAs(UnmanagedType.LPWStr)] String strMailboxName,
                [MarshalAs(UnmanagedType.BStr), Out] out String strServerName);

        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool GetMailboxSmtpAddress(
                [MarshalAs(UnmanagedType.LPWStr)] String strDisplayName,
                [MarshalAs(UnmanagedType.BStr), Out] out String strSmtpAddress);
    }
}
