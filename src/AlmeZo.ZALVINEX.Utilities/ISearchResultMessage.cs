/*
 * Declares two COM-visible contracts: a deleter with bool Init and Delete methods taking URI,
 * mailbox, path, separator and key strings, and a parser whose methods return Int32 values.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Search result message deleter interface
    //--
    [ComVisible(true)]
    [Guid("8AD5582D-638A-4dbc-B37B-DBA3D0A37D05")]
    public interface ISearchResultMessageDeleter
    {
        bool Init(String uri, String mailboxName, String primaryMailbox, String archiveMailbox);

        bool Delete(String path, String separator, String searchKey);
    }

    //
    // Description: Search result message parser interface
    //--
    [ComVisible(true)]
    [Guid("FC1809D2-D731-4290-9AFC-DF2F9ACCBBDB")]
    public interface ISearchResultMessageParser
    {
        /// <summary>
        /// Parser methods return Int32 rather than bool, so the caller must interpret the value;
        /// SetStopParsingFlag is a separate void setter taking a bool.
        /// </summary>
        Int32 Init(String sUsername, String sDomain, String sPassword, String sUri);

        Int32 ParseResultMessages(String sTargetMailbox, String sTaskName, String sFileName, String sPathSeparator);

        Int32 DeleteResultMessage(String sMessageId);

        Int32 DeleteResultFolder(String sTargetMailbox, String sTaskName);

        void SetStopParsingFlag(bool stop);
    }
}
