/*
 * Declares a storage group wrapper opened by server and group name, with string getters for its
 * name, log path and database lists and a recovery-group bool.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Exchange storage group wrapper interface
    //--
    [Guid("6f017de7-9933-3f8f-b08b-adb6fc236a92")]
    public interface IStorageGroup
    {
        bool Open(String strExServerName, String strSGName);

        String GetName();

        bool IsRecoveryStorageGroup();

        String GetTransactionLogFilePath();

        String GetMailboxDBs();

        String GetPublicFolderDBs();
    }
}
