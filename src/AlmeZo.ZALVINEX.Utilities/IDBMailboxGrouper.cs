/*
 * Declares a COM-visible grouping contract: DoGroup takes a databases string and a group size,
 * while GetGroupCount and GetMailboxGroup give indexed access to string groups.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Mailbox database grouper interface
    //--
    [Guid("B531BF50-6410-478e-AB36-65F3DD70CD59")]
    [ComVisible(true)]
    public interface IDBMailboxGrouper
    {
        bool DoGroup(String databases, Int32 groupSize);

        Int32 GetGroupCount();

        bool GetMailboxGroup(Int32 groupIndex, out String mailboxGroup);
    }
}
