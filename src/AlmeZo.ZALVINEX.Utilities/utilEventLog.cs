/*
 * Writes Windows event log entries through Advapi32. The constructor registers an event source and
 * keeps its handle. WriteEventLog turns the top four bits of an event ID into an entry type and
 * reports the message as the single insertion string. Dispose deregisters the handle at most once,
 * and the finalizer calls Dispose when the caller did not. A failed registration, or a write
 * without a handle, is logged through utilDebug instead of being thrown.
 */
using System;
using System.Runtime.InteropServices;

using AlmeZo.ZALVINEX.Utilities;

namespace AlmeZo.ZALVINEX.Utilities
{
  public class utilEventLog : IDisposable
  {

    // Refer to NTEVENTLOG.H for following values
    public const UInt32 EVTID_ZALVINEX_SERVICE_NOT_STARTED		 		= 0xCFFF3003; // ZalvinexSrvIF needs ZALVINEX running
    public const UInt32 EVTID_TRANSPORT_HOOK_IPC_TO_ZALVINEX_FAIL		= 0xCFFF3002;
    public const UInt32 EVTID_TRANSPORT_HOOK_LOAD_FAIL		 		= 0xCFFF3001;
	public const UInt32 EVTID_CANNOT_CREATE_TRANSPORT_HOOK_MUTEX	= 0xCFFF3004;
	public const UInt32 EVTID_CANNOT_CREATE_TRANSPORT_AGENT_OBJ     = 0xCFFF3005; 
	public const UInt32 EVTID_TRANSPORT_HOOK_DISABLED				= 0x8FFF3006;
	public const UInt32 EVTID_SSL_CERTIFICATE_MISMATCH				= 0xCFFF3007;
	public const UInt32 EVTID_SELF_SIGNED_CERTIFICATE				= 0x8FFF3008;
	public const UInt32 EVTID_NO_SSL_CERTIFICATE					= 0xCFFF3009;
	public const UInt32 EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM		= 0xCFFF300A;
    #region UnManagedCode definition
    // unmanaged code for event log
    internal class utilUnmanagedEventLog
    {
      // constants for event logging
      // event log write type
      internal const ushort EVENTLOG_SUCCESS                    = 0x0000;
      internal const ushort EVENTLOG_ERROR_TYPE                 = 0x0001;
      internal const ushort EVENTLOG_WARNING_TYPE               = 0x0002;
      internal const ushort EVENTLOG_INFORMATION_TYPE           = 0x0004;
      internal const ushort EVENTLOG_AUDIT_SUCCESS              = 0x0008;
      internal const ushort EVENTLOG_AUDIT_FAILURE              = 0x0010;
      /// <summary>
      /// Keeps only the top four bits of an event ID; for example, 0xCFFF3001 &amp; mask =
      /// 0xC0000000.
      /// </summary>
      internal const uint   EV_SEVERITY_CODE_MASK               = 0xF0000000;  // refer to ntdef.h, the the upper 4 bit

      // Function used to register event source
      [DllImport("Advapi32", SetLastError=true), System.Security.SuppressUnmanagedCodeSecurity]
      public static extern UInt32 RegisterEventSource(
        string	    lpUNCServerName,
        string	    lpSourceName);

      // function used to de-register event source
      [DllImport("Advapi32", SetLastError=true), System.Security.SuppressUnmanagedCodeSecurity]
      public static extern bool DeregisterEventSource(
        UInt32      hEventLog);

      // function used to write event log
      [DllImport("Advapi32", SetLastError=true), System.Security.SuppressUnmanagedCodeSecurity]
      public static extern bool ReportEvent(
        UInt32      hEventLog,
        UInt16      wType,
        UInt16      wCategory,
        UInt32      dwEventID,
        UIntPtr     lpUserSid,
        UInt16      wNumStrings,
        UInt32      dwDataSize,
        string[]    strings,
        UIntPtr     lpRawData);
    }
    #endregion

    // *** member variable
    private UInt32 m_hEvtSrcHandle = 0;			// the handle of event source
    /// <summary>
    /// Set once Dispose has run, so DeregisterEventSource is called at most once per instance.
    /// </summary>
    private bool   m_bIsDisposed   = false;

    // *** constructor
    public utilEventLog(string        sEventSrcName )
    { // register event source
      // A null server name registers on the local computer. A zero handle means registration
      // failed; the object is still built, and every later WriteEventLog call takes its else
      // branch.
      m_hEvtSrcHandle = utilUnmanagedEventLog.RegisterEventSource(null, sEventSrcName);

      // error check
      if (m_hEvtSrcHandle == 0)
      {
        // log event
        utilDebug.LogOpFail("Cannot register event source", "utilEventLog::utilEventLog()");
      }
    } 

    ~utilEventLog()
    {
      // Runs only when Dispose was never called, because Dispose suppresses finalization.
      utilDebug.LogMsg("Finalized of utilEventLog called because Dispose not called", "~utilEventLog");
      Dispose();
    }

    // *** public function ***
    public void Dispose()
    {
      if ( !m_bIsDisposed )
      {
        // A zero handle was never registered, so there is nothing to deregister.
        if ( m_hEvtSrcHandle != 0 )
        {
          // de-register event source
          utilUnmanagedEventLog.DeregisterEventSource(m_hEvtSrcHandle);
        }

        // update flag
        m_bIsDisposed = true;

        // suppess Finalized()
        System.GC.SuppressFinalize(this);
      }
    }

    public void WriteEventLog( UInt32 eventID, string   sMessage )
    { ushort wType = 0;
      // One slot, matching the wNumStrings count passed to ReportEvent.
      string[] asArgs = new string[1];

      // check whether event source was registered
      if ( m_hEvtSrcHandle != 0 )
      
      { // setup parameters
        asArgs[0] = sMessage;
        // For example, 0x8FFF3006 masks to 0x80000000 and gives a warning, while 0xCFFF3007 masks
        // to 0xC0000000 and gives an error.
        switch( eventID & utilUnmanagedEventLog.EV_SEVERITY_CODE_MASK)
        {
          case 0x80000000:	// warning severity
            wType = utilUnmanagedEventLog.EVENTLOG_WARNING_TYPE;
            break;

          case 0xC0000000:	// error severity
            wType = utilUnmanagedEventLog.EVENTLOG_ERROR_TYPE;
            break;
        
          // Every other top nibble, such as 0x4 or 0x0, is written as an information entry.
          default:
            wType = utilUnmanagedEventLog.EVENTLOG_INFORMATION_TYPE;
            break;
        }


        // call api to log event
        utilUnmanagedEventLog.ReportEvent(
          m_hEvtSrcHandle,
          wType,
          0,
          eventID,
          UIntPtr.Zero,
          (ushort)asArgs.Length,
          0,
          asArgs,
          UIntPtr.Zero);
      }
      else
      {
        // Reached only when the constructor failed to register the source; the message itself is
        // not recorded anywhere.
        utilDebug.LogOpFail("WriteEventLog", "utilEventLog::WriteEventLog()");
      }
  }
  }
}
