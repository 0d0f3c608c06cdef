/*
 * Declares a messaging contract for COM interop, covering sender, recipients, subject, body,
 * attachments, custom headers and sending; every member except GetLocalEWSPos returns a bool
 * result.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    /// <summary>
    /// The GUID fixes the interface identity COM clients bind to, so changing it breaks existing
    /// callers.
    /// </summary>
    [Guid("E0D6F502-316B-42e9-9CF1-8D97BC597F0B")]
    public interface INotification
    {
        bool PutFrom(String strFrom);
        bool PutTo(String strTo);
        bool PutCc(String strCc);
        bool PutBcc(String strBcc);
        bool PutSubject(String strSubject);
        bool PutBody(String strBody);
        bool AddAttachment(String strAttachmentFullPathName, String strDisplayName, String strContentType);
        bool CreateMHTMLBody(String strHtmlFileName);
        bool AddTo(String strTo);
        bool SetXHeader(String strHeaderName, String strHeaderValue);
        bool AddCc(String strCc);
        bool AddBcc(String strBcc);
        bool Send();
        bool SetMsgClass(String strClass);
        String GetLocalEWSPos();
    }
}
