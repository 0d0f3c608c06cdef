/*
 * Declares an Exchange server wrapper with an Open method taking a server name, most of whose
 * other members return wide strings, plus a flags enum for server roles. Returned LPWStr values
 * cross to COM as CoTaskMem-allocated strings that the receiving side frees.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    #region ExchangeServer

    //
    // Description: Exchange server wrapper interface
    //--
    [Guid("c1120594-8355-338f-a28b-888170281798")]
    public interface IExchangeServer
    {
        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetAllServer();

        /// <summary>
        /// Open and GetServerRole carry no MarshalAs, so default COM marshaling applies: the bool
        /// becomes VARIANT_BOOL and the enum a 32-bit integer.
        /// </summary>
        bool Open([MarshalAs(UnmanagedType.LPWStr)] String strExServerName);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetName();

        ServerRoleBitValues GetServerRole();

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetStoreGroups();

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetMailboxDBs();

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetPublicFolderDBs();

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetQueues();

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetQueuesByGTCount(Int32 count);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetClientAccssServer([MarshalAs(UnmanagedType.LPWStr)] String strPreferredServer);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetClientAccessServerFQDN([MarshalAs(UnmanagedType.LPWStr)] String strCASServer);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetAuthoritativeAcceptedDomains();

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetSmtpAddressByDisplayName([MarshalAs(UnmanagedType.LPWStr)] String strDisplayName);

        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool IsUserHaveManagementRole([MarshalAs(UnmanagedType.LPWStr)] String role, [MarshalAs(UnmanagedType.LPWStr)] String user);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        String GetUserName([MarshalAs(UnmanagedType.LPWStr)] String account);
    }

    //
    // Description: Exchange server role bit values
    //--
    [Guid("1a42e749-a592-3451-bfa9-0bf934b08a55")]
    [Flags]
    public enum ServerRoleBitValues
    {
        /// <summary>
        /// Each role is a distinct power-of-two bit, so roles combine with bitwise OR; for example
        /// MailboxServer | ClientAccessServer is 4 + 8 = 12.
        /// </summary>
        NoRole = 0,
        GatewayServer = 1,
        BridgeheadServer = 2,
        MailboxServer = 4,
        ClientAccessServer = 8,
        UnifiedMessagingServer = 16,
        ProvisionedServer = 32,
        /// <summary>
        /// AllRoles is 1+2+4+8+16+32 = 63, every defined role bit set; NoRole is 0, so
        /// HasFlag(NoRole) is true for any value and a role test must check a specific bit.
        /// </summary>
        AllRoles = 63
    };
    #endregion
}
