/*
 * Declares the setup operations on a Lync deployment behind a fixed Guid for COM callers; most of
 * them report success as a bool.
 */
using System;
using System.Management.Automation;
using System.Runtime.InteropServices;
using AlmeZo.Diagnostics;

namespace AlmeZo.IMSecurity.Utilities
{
    [Guid("D618A57F-2A21-47e3-BFC0-6C92B91B3E54")]
    public interface ISetupAction
    {
        bool RegisterSipAppToLync(string path);
        bool UnregisterSipAppToLync();
        bool EnableUserSipAddressFor2010(string strServerName, string strUserName, string strSipAddress,bool bEnable);
        /// <summary>
        /// The out string is marshalled as a wide-character string for interop callers.
        /// </summary>
        bool GetCsPool([MarshalAs(UnmanagedType.LPWStr)]out String strPools);
        String GetLocalServerPoolID();
        bool Register4UcmaApplicationEndPoint(string ApplicationId,string Port, string DisPlayName, string strSipAddress);
        bool RemoveUcmaConfig();
        bool GetEndPointSipAddr([MarshalAs(UnmanagedType.LPWStr)]out String strPools);
    }
}
