/*
 * Declares a queue wrapper opened by an identity string, exposing that identity and a 32-bit
 * message count.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Exchange queue wrapper interface
    //--
    [Guid("eb667a62-d6bf-375c-be5e-0429d0c6310e")]
    public interface IQueue
    {
        bool Open(String strIdentity);

        String GetIdentity();

        Int32 GetMessageCount();
    }
}
