/*
 * Declares a transport server wrapper opened by server name, exposing its name and two folder
 * paths as strings.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Exchange transport server wrapper interface
    //--
    [Guid("0a44957b-cf5e-3fc2-8caa-015dfcda3299")]
    public interface ITransportServer
    {
        bool Open(String strServerName);

        String GetName();

        String GetPickupFolder();

        String GetReplayFolder();
    }
}
