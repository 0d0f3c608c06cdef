/*
 * Declares a store database wrapper opened either by type, server, group and database name or by
 * type and GUID string, reporting status through the enums beside it.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Exchange store database wrapper interface
    //--
    [Guid("135e20b6-d265-3b79-9ecb-8fe47c7ceb34")]
    public interface IStoreDB
    {
        bool Open(StoreDBType dbType, String strExServerName, String strSGName, String strDBName);

        bool OpenByGUID(StoreDBType dbType, String strGUID);

        String GetName();

        String GetGUID();

        StoreDBStatus GetStatus();

        StoreDBCopyStatus GetCopyStatus();

        String GetEdbFilePath();

        String GetStmFilePath();

        String GetTransactionLogFilePath();
    }

    [Guid("E3BEC1FB-AC09-499d-BD27-D9AC74227720")]
    public enum StoreDBCopyStatus
    {
        Mounted = 0,
        Healthy = 1,
        Others = 2
    };

    [Guid("1dc18649-15e1-390a-bbcb-ad14f8186c2d")]
    public enum StoreDBStatus
    {
        /// <summary>
        /// Mounting and Online share 0, Dismounting and Offline share 1, so a returned value cannot
        /// tell a pair apart and a switch cannot list both names of a pair as case labels.
        /// </summary>
        Mounting = 0,
        Dismounting = 1,
        Online = 0,
        Offline = 1
    };

    [Guid("9c94c6a6-bdac-39bd-a643-e17997bca944")]
    public enum StoreDBType
    {
        Mailbox = 0,
        PublicFolder = 1
    };
}
