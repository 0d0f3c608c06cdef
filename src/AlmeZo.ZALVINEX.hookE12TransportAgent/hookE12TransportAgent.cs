/*
 * Hooks a virus and policy scanner into the mail transport pipeline. The routing agent handles
 * each resolved message: it wraps the mail, may fork some recipients into separate copies, and
 * calls IncomingMail one or more times. IncomingMail checks the monitor flags and the scan
 * configuration, sends the MIME bytes to the scanner, and then either deletes the mail or stamps
 * it and sets its policy groups. A singleton monitor thread, created the first time the monitor
 * type is used, watches named events and a mutex owned by the scanner process. It keeps three
 * interlocked flags that IncomingMail reads, so mail passes unscanned until the scanner signals
 * that it is alive and SMTP scanning is enabled. Forked copies are recognized by a transport
 * property holding the host name of the server that stamped them.
 */
using System;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Exchange.Data.Common;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;
using AlmeZo.ZALVINEX.hookE12ComInterop;
using AlmeZo.ZALVINEX.Utilities;

namespace AlmeZo.ZALVINEX.hookE12TransportAgent
{
    /// <summary>
    /// The scanning agent both factories share: it hands each mail to the scanner service and
    /// applies the answer.
    /// </summary>
    public class hookE12TransportAgent : hookIE12TransportAgent
    {
        /// <summary>
        /// One scheduler per agent instance, so the throttling of the not-started event covers
        /// every mail this agent handles.
        /// </summary>
        private hookEventLogWriteScheduler m_EventLogScheduler = new hookEventLogWriteScheduler();
        /// <summary>
        /// Owned by this agent and disposed in Dispose; every scan in IncomingMail goes through it
        /// synchronously.
        /// </summary>
        private hookE12Scanner m_Scanner = new hookE12Scanner();

        public hookE12TransportAgent()
        {
            // Reading Instance runs the static initializer that creates and starts the monitor
            // thread; Startup itself is empty, so that first access is the only effect of this
            // call.
            hookE12MonitorThread.Instance.Startup();
        }

        /// <summary>
        /// The checks run in order and the first skip condition that matches lets the mail pass
        /// untouched; the only effects are through mailAction (deletion) and mailItem (header and
        /// policy groups), and the callers in this file pass null for callback.
        /// </summary>
        public void IncomingMail(hookE12IMailAction mailAction, hookE12IMailItem mailItem, AgentAsyncContext callback)
        {
            utilDebug.LogFuncCallIn("hookE12TransportAgent::IncomingMail()", "hookE12TransportAgent::IncomingMail()");
            // The configuration singleton is read on every call, so changed settings apply to the
            // next mail.
            utilE12TransportScanConfig config = utilE12TransportScanConfig.Instance;
            hookXHeaderHelper helper = config.XHeaderHelper;

            // The flag is 0 from thread start until the monitor sees the scanner's alive event,
            // and it drops back to 0 when the dead mutex is acquired, so mail arriving in those
            // windows is not scanned.
            if (!hookE12MonitorThread.Instance.IsZalvinexStarted())
            {
                // The mail passes unscanned; the scheduler writes the event at most once an hour.
                m_EventLogScheduler.WriteEventLog(utilEventLog.EVTID_ZALVINEX_SERVICE_NOT_STARTED, resE12Hook.strings.IDS_EVTID_ZALVINEX_SERVICE_NOT_STARTED);
                utilDebug.LogOpFail("Scanner not started, mail passes unscanned", "hookE12TransportAgent::IncomingMail()");
            }
            else if (!hookE12MonitorThread.Instance.IsSMTPEnabled())
            {
                // This flag is set only by the SMTP-enable event, or by DB-online when SMTP was
                // not disabled manually, so right after startup mail passes here until one of
                // those fires.
                utilDebug.LogMsg("SMTP scanning disabled, mail passes", "hookE12TransportAgent::IncomingMail()");
            }
            else if (config.IsSkipJournalReport && mailItem.GetHeader("X-MS-Journal-Report") != null)
            {
                // Only the presence of the header counts: any value, even empty, skips the scan,
                // while a null result means the header is absent.
                utilDebug.LogMsg("Journal report, not scanned", "hookE12TransportAgent::IncomingMail()");
            }
            else if (config.TrustTransportScan && mailItem.GetHeader(helper.GetTrustScanHeader()) != null)
            {
                // The header name comes from the helper, and its presence alone, not its value,
                // marks the mail as already scanned.
                utilDebug.LogMsg("Scanned and trusted at transport level already", "hookE12TransportAgent::IncomingMail()");
            }
            else
            {
                // The whole MIME content is loaded into memory before the size check, so even
                // oversize mail is read in full.
                byte[] mime = mailItem.GetMimeContent();
                // The comparison is strict: a mail of exactly MaxMIMEStreamSize bytes is still
                // scanned.
                if (mime.Length > config.MaxMIMEStreamSize)
                {
                    // Over the allowed size the configured action applies, without a scan.
                    utilDebug.LogMsg("Mail over MaxAllowedSmtpMessageSize: " + mime.Length, "hookE12TransportAgent::IncomingMail()");
                    // Any action value other than delete leaves the oversize mail to pass
                    // unscanned.
                    if (config.DefaultOverSizeMailAction == utilE12TransportScanConfig.OVER_SIZE_SMTP_ACTION_DELETE)
                        mailAction.DeleteMail();
                }
                else
                {
                    if (config.DumpMailBetweenTransportScan)
                    {
                        // Dumps go to HomeDir\SmtpDump; CreateDirectory does nothing when the
                        // folder already exists.
                        string dump = Path.Combine(config.HomeDir, "SmtpDump");
                        Directory.CreateDirectory(dump);
                        // The "N" format gives 32 hex digits without hyphens, so each dump gets
                        // its own file, and it is written before the scan so the copy exists even
                        // if scanning throws.
                        File.WriteAllBytes(Path.Combine(dump, Guid.NewGuid().ToString("N") + ".eml"), mime);
                    }
                    // The sender and the recipient addresses go to the scanner together with the
                    // raw bytes.
                    hookE12ScanResult result = m_Scanner.ScanMail(mime, mailItem.GetSender(), mailItem.GetRecipientAddresses());
                    // Any result value other than the no-virus code leads to deletion, not only a
                    // confirmed virus.
                    if (result.Result != (int)hookXHeaderHelper.VIRSCAN_RESULT.VIRSCAN_NO_VIRUS)
                    {
                        utilDebug.LogMsg("Virus found: " + result.VirusName + ", mail deleted", "hookE12TransportAgent::IncomingMail()");
                        mailAction.DeleteMail();
                    }
                    else
                    {
                        // The store trusts this scan when the stamp says so.
                        if (config.TrustStoreScan)
                            mailItem.SetHeader(helper.GetVSHeader(), helper.GetVSValue(result.Result));
                        // Policy groups are set on every clean mail whether or not the stamp was
                        // written; the routing agent checks the policy match properties right
                        // after this call returns.
                        mailItem.SetPolicyGroups(result.PolicyGroups);
                    }
                }
            }
            utilDebug.LogFuncCallOut("hookE12TransportAgent::IncomingMail()", "hookE12TransportAgent::IncomingMail()");
        }

        /// <summary>
        /// The monitor is a process-wide singleton, so disposing any one agent stops monitoring for
        /// all agents, and the flags keep whatever values they had when the thread stopped.
        /// </summary>
        public void Dispose()
        {
            m_Scanner.Dispose();
            hookE12MonitorThread.Instance.Dispose();
        }
    }

    /// <summary>
    /// Runs one background loop that waits for the scanner's named kernel objects to appear, then
    /// tracks the scanner's alive and dead signals and the enable and disable toggles in three int
    /// flags.
    /// </summary>
    internal class hookE12MonitorThread : IDisposable
    {
        /// <summary>
        /// Named manual-reset event created in Run and reset and closed only when Run ends, so
        /// other processes can test it to see whether this agent is loaded.
        /// </summary>
        private EventWaitHandle m_hTransportAgentSE;
        private Mutex m_hTransportAgentEE;
        /// <summary>
        /// These names must match objects the scanner process creates; this code only opens them
        /// with OpenExisting and never creates them.
        /// </summary>
        private const string ZALVINEX_SMTP_SCAN_HOOK_ADAPTER_ALIVE_EVENT = @"ZALVINEX_SMTP_SCAN_HOOK_ADAPTER_ALIVE_EVENT";
        private const string ZALVINEX_SMTP_SCAN_HOOK_ADAPTER_DEAD_MUTEX = @"ZALVINEX_SMTP_SCAN_HOOK_ADAPTER_DEAD_MUTEX";
        private const string ZALVINEX_SMTP_SCAN_HOOK_SMTP_ENABLE_EVENT = @"ZALVINEX_SMTP_SCAN_HOOK_SMTP_ENABLE_EVENT";
        private const string ZALVINEX_SMTP_SCAN_HOOK_SMTP_DISABLE_EVENT = @"ZALVINEX_SMTP_SCAN_HOOK_SMTP_DISABLE_EVENT";
        private const string ZALVINEX_SMTP_SCAN_HOOK_ERS_ENABLE_EVENT = @"ZALVINEX_SMTP_SCAN_HOOK_ERS_ENABLE_EVENT";
        private const string ZALVINEX_SMTP_SCAN_HOOK_ERS_DISABLE_EVENT = @"ZALVINEX_SMTP_SCAN_HOOK_ERS_DISABLE_EVENT";
        private const string ZALVINEX_DB_OFFLINE_EVENT = @"ZALVINEX_DB_CONNECTION_BROKEN";
        private const string ZALVINEX_DB_ONLINE_EVENT = @"ZALVINEX_DB_CONNECTION_OK";
        /// <summary>
        /// Auto-reset: Dispose sets it once and the first wait that sees it consumes it, and every
        /// wait that sees it ends the loop, so one signal is enough.
        /// </summary>
        private EventWaitHandle m_hStop = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Used both as the retry interval while the handles are missing and as the pause between
        /// monitoring rounds.
        /// </summary>
        private const int m_iSleepTime = 5 * 1000;//five seconds
        
        private Thread m_Thread;
        private bool m_bIsDisposed;
        /// <summary>
        /// Stored as int rather than bool so Interlocked.Exchange can write them; 1 means true and
        /// the readers compare with 1.
        /// </summary>
        private int m_bIsZALVINEXStarted;
        private int m_bIsSMTPEnabled;
        private int m_bIsERSEnabled;

        /// <summary>
        /// The static field initializer runs the private constructor once per process, which is
        /// what starts the thread.
        /// </summary>
        private static hookE12MonitorThread m_MonitorThread = new hookE12MonitorThread();
        public static hookE12MonitorThread Instance
        {
            get { return m_MonitorThread; }
        }

        private hookE12MonitorThread()
        {
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // Dispose stops it.
            m_Thread = new Thread(new ThreadStart(Run));
            m_Thread.Start();
        }

        /// <summary>
        /// Empty; calling it only makes sure Instance, and with it the thread, has been created.
        /// </summary>
        public void Startup()
        {
        }

        public bool IsZalvinexStarted()
        {
            // A plain read of the int; the monitor thread writes it with Interlocked.Exchange.
            return (1 == m_bIsZALVINEXStarted);
        }

        public bool IsSMTPEnabled()
        {
            return (1 == m_bIsSMTPEnabled);
        }

        public bool IsERSEnabled()
        {
            return (1 == m_bIsERSEnabled);
        }

        /// <summary>
        /// Each outer round has three phases: poll every 5 seconds until all named handles open,
        /// wait for the alive event, then serve the toggle events until the dead mutex is acquired,
        /// followed by cleanup and a 5-second pause before the next round.
        /// </summary>
        private void Run()
        {
            utilDebug.LogFuncCallIn("hookE12MonitorThread::Run()", "hookE12MonitorThread::Run()");
            Interlocked.Exchange(ref m_bIsZALVINEXStarted, 0);
            bool bRun = true;
            EventWaitHandle hAdapterAliveEvent = null;
            Mutex hAdapterDeadMutex = null;
            EventWaitHandle hSMTPEnabled = null;
            EventWaitHandle hSMTPDisabled = null;
            EventWaitHandle hERSEnabled = null;
            EventWaitHandle hERSDisabled = null;
            EventWaitHandle hDBOffline = null;
            EventWaitHandle hDBOnline = null;
            // Records whether creating the mutex granted ownership, because only an owner may
            // release it at thread exit.
            bool bOwnTransportAgentEE = false;

            //Open transport agent mutex and events
            //These transport events and mutex are for ScanMail to know if transportagent loaded successfully.
            try
            {
                bool alreadyCreated=false;
                // With initiallyOwned true, ownership is granted only when this call creates the
                // mutex; if another process already made it, alreadyCreated is false and this
                // thread does not own it.
                m_hTransportAgentEE = new Mutex(true, "TM_ZALVINEX_TH_EE", out alreadyCreated);
                bOwnTransportAgentEE = alreadyCreated;
                if (!alreadyCreated)
                {
                    utilDebug.LogOpFail("Waring, mutex TM_ZALVINEX_TH_EE has already been created", "hookE12TransportAgent::hookE12TransportAgent()");
                }
                
                // Manual-reset and created signalled, so it stays set for every waiter until the
                // cleanup after the main loop resets it.
                m_hTransportAgentSE = new EventWaitHandle(true, EventResetMode.ManualReset, "TM_ZALVINEX_TH_SE", out alreadyCreated);
                // When the named event already exists, the initial state argument is ignored and
                // the existing state is kept.
                if (!alreadyCreated)
                {
                    utilDebug.LogOpFail("Waring, event TM_ZALVINEX_TH_SE has already been created", "hookE12TransportAgent::hookE12TransportAgent()");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
                
#region main loop
            while (bRun)
            {
                utilDebug.LogFuncCallIn("Starting a new run of monitor loop.", "hookE12MonitorThread::Run()");

                bool bHookAdapterOpened = false;

                /////////////////////////////////////////////
                utilDebug.LogMsg("Trying to open Adapter alive event and dead mutex...", "hookE12MonitorThread::Run()");
                // The non-short-circuit & gives the same result as && here because both operands
                // are plain bools.
                while (!bHookAdapterOpened & bRun)
                {
                    try
                    {
                        
                        // Each handle is opened only while still null, so handles opened in an
                        // earlier attempt are kept and a retry resumes at the first one that
                        // failed.
                        if (hSMTPEnabled == null)
                            hSMTPEnabled = EventWaitHandle.OpenExisting(ZALVINEX_SMTP_SCAN_HOOK_SMTP_ENABLE_EVENT, 
                                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                        if (hSMTPDisabled == null)
                            hSMTPDisabled = EventWaitHandle.OpenExisting(ZALVINEX_SMTP_SCAN_HOOK_SMTP_DISABLE_EVENT, 
                                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                        if (hERSEnabled == null)
                            hERSEnabled = EventWaitHandle.OpenExisting(ZALVINEX_SMTP_SCAN_HOOK_ERS_ENABLE_EVENT, 
                                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                        if (hERSDisabled == null)
                            hERSDisabled = EventWaitHandle.OpenExisting(ZALVINEX_SMTP_SCAN_HOOK_ERS_DISABLE_EVENT, 
                                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);

                        // Synchronize alone is enough to wait on the alive event; it is never set
                        // or reset from here.
                        if (hAdapterAliveEvent == null)
                            hAdapterAliveEvent = EventWaitHandle.OpenExisting(ZALVINEX_SMTP_SCAN_HOOK_ADAPTER_ALIVE_EVENT, 
                                EventWaitHandleRights.Synchronize);
                        if (hAdapterDeadMutex == null)
                            hAdapterDeadMutex = Mutex.OpenExisting(ZALVINEX_SMTP_SCAN_HOOK_ADAPTER_DEAD_MUTEX, MutexRights.Synchronize);
                        
                        // The DB events are opened like the others but are not closed between
                        // rounds, so once opened they are reused for the life of the thread.
                        if (hDBOnline == null)
                            hDBOnline = EventWaitHandle.OpenExisting(ZALVINEX_DB_ONLINE_EVENT, 
                                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                        if (hDBOffline == null)
                            hDBOffline = EventWaitHandle.OpenExisting(ZALVINEX_DB_OFFLINE_EVENT, 
                                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);

                        //we need a break from here, rather than just continue
                        bHookAdapterOpened = true;
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        //this is expected, don't have to log
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "hookE12MonitorThread::Run()");
                    }
                    //wait for m_hStop or time expired
                    if (!bHookAdapterOpened && m_hStop.WaitOne(m_iSleepTime, false))
                    {
                        // The 5-second wait doubles as the stop check; when every handle opened,
                        // the condition skips the wait and the loop ends at once.
                        bRun = false;
                        break;
                    }
                }
                // Leaves the outer loop so that the final cleanup of the agent-loaded objects
                // still runs.
                if (!bRun)
                    break;

                utilDebug.LogMsg("Adapter alive and dead mutex open success!", "hookE12MonitorThread::Run()");

                /////////////////////////////////////////////
                utilDebug.LogMsg("Try waiting alive event and thread exit event...", "hookE12MonitorThread::Run()");
                try
                {
                    // WaitAny returns the lowest signalled index, so a stop request wins over an
                    // alive signal that arrives at the same time.
                    int iIndex = WaitHandle.WaitAny(new WaitHandle[] { m_hStop, hAdapterAliveEvent });
                    if (iIndex == 0)
                    {
                        utilDebug.LogMsg("Thread stop event signaled, exiting thread", "hookE12MonitorThread::Run()");
                        bRun = false;
                        break;
                    }
                    else if (1 == iIndex)
                    {
                        utilDebug.LogMsg("Adapter alive event signaled, setting ZALVINEX alive to true", "hookE12MonitorThread::Run()");
                        // Closed once seen, so the next round opens a fresh handle and waits on it
                        // again.
                        hAdapterAliveEvent.Close();
                        hAdapterAliveEvent = null;
                        //try to enable mail scanning by ZALVINEX
                        Interlocked.Exchange(ref m_bIsZALVINEXStarted, 1);
                    }
                    else
                    {
                        // Unreachable while WaitAny has no timeout and exactly two handles.
                        utilDebug.LogOpFail("Unexpected program flow", "hookE12MonitorThread::Run()");
                    }
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "hookE12MonitorThread::Run()");
                }

                utilDebug.LogMsg("Try waiting adapter dead mutex and thread exit event...", "hookE12MonitorThread::Run()");
                try
                {
                    bool bEnableByTimer = false;
                    // Nothing ever sets this local event, so placing it in a slot of the wait list
                    // makes that slot never fire.
                    EventWaitHandle hTimer = new EventWaitHandle(false, EventResetMode.AutoReset);
                    // The index of each handle is what the branches below test, and the order
                    // matters: stop comes first and the dead mutex second, so both win over any
                    // toggle signalled at the same time.
                    WaitHandle[] waitList =
                        new WaitHandle[] {m_hStop,
                                          hAdapterDeadMutex,
                                          hSMTPEnabled,
                                          hSMTPDisabled,
                                          hERSEnabled,
                                          hERSDisabled,
                                          hDBOffline,
                                          hDBOnline};

                    // These remember that the last SMTP or ERS toggle was a disable, so a later
                    // DB-online does not turn that flag back on.
                    bool bIsERSDisabledManually = false;
                    bool bIsSMTPDisabledManually = false;

                    while (!bEnableByTimer && bRun)
                    {
                        // Waiting on the mutex acquires it; if the scanner process dies holding
                        // it, this wait throws AbandonedMutexException, which the catch below
                        // handles with this thread as the new owner.
                        int iIndex = WaitHandle.WaitAny(waitList);

                        if (iIndex == 0)
                        {
                            utilDebug.LogMsg("Thread stop event signaled, exiting thread", "hookE12MonitorThread::Run()");
                            // Clearing bRun ends the inner loop; m_hStop was consumed by this
                            // wait, so the pause after cleanup runs its full 5 seconds before the
                            // outer loop sees bRun false and exits.
                            bRun = false;
                        }
                        else if (1 == iIndex)
                        {
                            // Acquiring the mutex means the scanner side no longer holds it, which
                            // this code treats as the scanner having stopped.
                            utilDebug.LogMsg("Adapter dead grabbed, set ZALVINEX service status to not alive...", "hookE12MonitorThread::Run()");
                            //disable mail scanning by ZALVINEX
                            Interlocked.Exchange(ref m_bIsZALVINEXStarted, 0);

                            //close events for next time wait
                            hSMTPEnabled.Close();hSMTPEnabled = null;
                            // Only the SMTP and ERS events are closed here; the DB handles stay
                            // open and are reused, because the open loop skips handles that are
                            // not null.
                            hSMTPDisabled.Close(); hSMTPDisabled = null;
                            hERSEnabled.Close(); hERSEnabled = null;
                            hERSDisabled.Close(); hERSDisabled = null;

                            // Gives back the ownership this wait gained so the scanner can take
                            // the mutex again when it restarts.
                            hAdapterDeadMutex.ReleaseMutex();
                            hAdapterDeadMutex.Close();
                            hAdapterDeadMutex = null;
                            // Leaves the toggle loop for cleanup and the 5-second pause, after
                            // which the next round waits for the handles and the alive event
                            // again.
                            break;
                        }
                        else if (2 == iIndex)
                        {
                            utilDebug.LogMsg("Thread hSMTPEnabled event signaled.", "hookE12MonitorThread::Run()");

                            //try to enable mail scanning by SMTP service
                            Interlocked.Exchange(ref m_bIsSMTPEnabled, 1);

                            //in next wait, pass hTimer and hSMTPDisabled
                            waitList[2] = hTimer;
                            // Swapping the slots means only the opposite toggle is awaited: after
                            // enable the slots are {timer, disable}, after disable they are
                            // {enable, timer}, so an event that stays set cannot fire over and
                            // over.
                            waitList[3] = hSMTPDisabled;

                            // A later DB-online is again allowed to re-enable SMTP scanning.
                            bIsSMTPDisabledManually = false;
                        }
                        else if (3 == iIndex)
                        {
                            utilDebug.LogMsg("Thread hSMTPDisabled event signaled.", "hookE12MonitorThread::Run()");

                            //disable mail scanning by SMTP service
                            Interlocked.Exchange(ref m_bIsSMTPEnabled, 0);
                            
                            waitList[2] = hSMTPEnabled;
                            // The enable slot is restored and the disable slot parked on the
                            // never-set timer event.
                            waitList[3] = hTimer;

                            // Blocks DB-online from setting the SMTP flag until an enable event is
                            // seen.
                            bIsSMTPDisabledManually = true;
                        }
                        else if (4 == iIndex)
                        {
                            utilDebug.LogMsg("Thread hERSEnabled event signaled.", "hookE12MonitorThread::Run()");

                            //try to enable mail scanning by ERS service
                            Interlocked.Exchange(ref m_bIsERSEnabled, 1);

                            //in next wait, pass hERSDisabled
                            waitList[4] = hTimer;
                            // Same swap as for SMTP: slot 4 is parked and slot 5 awaits the
                            // disable event.
                            waitList[5] = hERSDisabled;

                            // A later DB-online may set the ERS flag again.
                            bIsERSDisabledManually = false;
                        }
                        else if (5 == iIndex)
                        {
                            utilDebug.LogMsg("Thread hERSDisabled event signaled.", "hookE12MonitorThread::Run()");

                            //disable mail scanning by ERS service
                            Interlocked.Exchange(ref m_bIsERSEnabled, 0);

                            //in next wait, pass hERSEnabled
                            waitList[4] = hERSEnabled;
                            // The enable slot is restored and the disable slot parked.
                            waitList[5] = hTimer;

                            // Blocks DB-online from setting the ERS flag until an enable event is
                            // seen.
                            bIsERSDisabledManually = true;
                        }
                        else if (6 == iIndex)
                        {
                            //DB offline, don't touch the state of whether to enable scanning
                            //in next wait, pass hDBOnline
                            waitList[6] = hTimer;
                            // Only the slots swap; after offline the list awaits DB-online and
                            // ignores further offline signals.
                            waitList[7] = hDBOnline;
                            continue;
                        }
                        else if (7 == iIndex)
                        {
                            //DB online, enable the state of whether to enable scanning
                            utilDebug.LogMsg("DB is connected", "hookE12MonitorThread::Run");

                            // Example: ERS disable seen, then DB offline, then DB online leaves
                            // ERS at 0 but sets SMTP to 1 unless SMTP was also disabled last.
                            if (!bIsERSDisabledManually)
                            {
                                Interlocked.Exchange(ref m_bIsERSEnabled, 1);
                            }

                            if (!bIsSMTPDisabledManually)
                            {
                                Interlocked.Exchange(ref m_bIsSMTPEnabled, 1);
                            }

                            // The offline slot is restored and the online slot parked until the
                            // next offline.
                            waitList[6] = hDBOffline;
                            waitList[7] = hTimer;
                            continue;
                        }
                        else
                        {
                            // Unreachable while the list holds exactly eight handles and WaitAny
                            // has no timeout.
                            utilDebug.LogOpFail("Unexpected program flow", "hookE12MonitorThread::Run()");
                        }
                    }
                }
                catch (AbandonedMutexException e)
                {
                    // The abandoned wait still handed ownership to this thread, so the
                    // ReleaseMutex below is allowed; the SMTP and ERS flags are left as they were.
                    utilDebug.LogMsg("Adapter dead mutex abandoned, set ZALVINEX service status to not alive...", "hookE12MonitorThread::Run()");
                    //disable mail scanning by ZALVINEX
                    Interlocked.Exchange(ref m_bIsZALVINEXStarted, 0);

                    // Release and close mirror the normal dead-mutex path; the SMTP handles are
                    // closed in the cleanup below, while the ERS handles stay open and are reused
                    // next round.
                    hAdapterDeadMutex.ReleaseMutex();
                    hAdapterDeadMutex.Close();
                    hAdapterDeadMutex = null;
                    utilDebug.LogException(e, "hookE12MonitorThread::Run()");
                }
                catch (Exception e)
                {
                    // Any other failure leaves every flag unchanged and falls through to cleanup
                    // and the pause, after which the round starts over.
                    utilDebug.LogException(e, "hookE12MonitorThread::Run()");
                }

#region Close opened AdapterAliveEvent, AdapterDeadMutex
                // Closes only what is still open for this round; the ERS and DB handles are not
                // closed here and carry over to the next round.
                if (hSMTPEnabled != null)
                {
                    hSMTPEnabled.Close();
                    hSMTPEnabled = null;
                }
                if (hSMTPDisabled != null)
                {
                    hSMTPDisabled.Close();
                    hSMTPDisabled = null;
                }
                if (hAdapterAliveEvent != null)
                {
                    hAdapterAliveEvent.Close();
                    hAdapterAliveEvent = null;
                }
                if (hAdapterDeadMutex != null)
                {
                    hAdapterDeadMutex.Close();
                    hAdapterDeadMutex = null;
                }
#endregion
                utilDebug.LogFuncCallIn("This iteration of monitoring ends. Starting a new run.", "hookE12MonitorThread::Run()");
                // The pause is also a stop check; without a stop signal the outer loop starts
                // another round.
                if (m_hStop.WaitOne(m_iSleepTime, false))
                {
                    bRun = false;
                    break;
                }
                else
                {
                    continue;
                }
            }
            #endregion
            // The agent-loaded event and mutex stay for the thread's whole life, across scanner
            // restarts. The mutex is released only when this thread was granted it.
            if (m_hTransportAgentSE != null)
            {
                // Reset before Close so that another process holding the same named event sees it
                // cleared.
                m_hTransportAgentSE.Reset();
                m_hTransportAgentSE.Close();
                m_hTransportAgentSE = null;
            }
            if (m_hTransportAgentEE != null)
            {
                // Releasing a mutex this thread does not own would throw, hence the check of the
                // flag captured at creation.
                if (bOwnTransportAgentEE)
                    m_hTransportAgentEE.ReleaseMutex();
                m_hTransportAgentEE.Close();
                m_hTransportAgentEE = null;
            }
            utilDebug.LogFuncCallOut("hookE12MonitorThread::Run()", "hookE12MonitorThread::Run()");
        }

        /// <summary>
        /// Runs only if Dispose never ran; it blocks in Join until the monitor thread returns.
        /// </summary>
        ~hookE12MonitorThread()
        {
            utilDebug.LogOpFail("Finalizer of hookE12MonitorThread called because Dispose not called", "~hookE12MonitorThread()");
            Dispose();
        }

        /// <summary>
        /// Sets the stop event and blocks until Run returns, which can take up to the 5-second
        /// pause; once disposed, the singleton is not restarted and Instance keeps returning the
        /// stopped monitor.
        /// </summary>
        public void Dispose()
        {
            if (!m_bIsDisposed)
            {
                m_hStop.Set();
                m_Thread.Join();
                m_bIsDisposed = true;
                // The thread is already joined, so the finalizer has nothing left to do.
                GC.SuppressFinalize(this);
            }
        }

    }

    /// <summary>
    /// Adapts the transport routing events to the scanning agent; only the resolved-message handler
    /// does real work, and the other two handlers only log.
    /// </summary>
    public class hookE12RoutingAgent: RoutingAgent
    {
        private hookIE12TransportAgent m_ITransportAgent;

        private const string g_sPolicyMatchingGroups = "ZALVINEX-HOOK-POLICY-MATCHING-GROUPS";
        /// <summary>
        /// Transport property key holding the host name of the server that stamped and forked the
        /// mail.
        /// </summary>
        private const string g_sForkServer = "ZALVINEX-HOOK-POLICY-FORK-SERVER";
        
        public hookE12RoutingAgent(hookIE12TransportAgent ITransportAgent)
        {
            m_ITransportAgent = ITransportAgent;
            // The comparison is on the exact type, so handlers are attached for any agent other
            // than the null agent itself; with the null agent, mail passes through this routing
            // agent untouched.
            if (m_ITransportAgent.GetType() != typeof(hookE12NullTransportAgent))
            {
                OnSubmittedMessage += new SubmittedMessageEventHandler(OnSubmittedMessageHandler);
                OnRoutedMessage += new RoutedMessageEventHandler(RoutedMessageEventHandler);
                OnResolvedMessage += new ResolvedMessageEventHandler(ResolvedMessageEventHandler);
            }
        }

        /// <summary>
        /// Logs one line per recipient: address, outbound delivery method, then each property as
        /// key=value; key j is paired with value j, which holds only when Keys and Values enumerate
        /// in the same order.
        /// </summary>
        public void LogRecipientInfo(MailItem MailItem)
        {
            utilDebug.LogFuncCallIn("LogRecipientInfo", "LogRecipientInfo");
            int nLen = MailItem.Recipients.Count;
            for (int i = 0; i < nLen; i++ )
            {
                string sInfo = "";
                sInfo += MailItem.Recipients[i].Address.ToString();
                sInfo += " ";
                sInfo += MailItem.Recipients[i].OutboundDeliveryMethod.ToString();
                sInfo += " ";
                int nCount = MailItem.Recipients[i].Properties.Count;
                string[] arrKey=new string[nCount];
                object[] arrValue = new object[nCount];
                MailItem.Recipients[i].Properties.Keys.CopyTo(arrKey,0);
                MailItem.Recipients[i].Properties.Values.CopyTo(arrValue, 0);
                for (int j = 0; j < nCount; j++)
                {
                    sInfo += arrKey[j];
                    sInfo += "=";
                    sInfo += arrValue[j].ToString();
                    sInfo += "   \r\n";
                }
                utilDebug.LogMsg(sInfo, "recipient list");
            }
            utilDebug.LogFuncCallOut("LogRecipientInfo", "LogRecipientInfo");
        }

        /// <summary>
        /// Writes every envelope property of the mail to the debug log, one entry per key.
        /// </summary>
        public void DumpEnvelopProp(MailItem MailItem)
        {
            utilDebug.LogFuncCallIn("DumpEnvelopProp", "DumpEnvelopProp");
            foreach (KeyValuePair<string, object> pair in MailItem.Properties)
            {
                utilDebug.LogMsg(""+pair.Key+"=" + pair.Value, "prop");
            }
            utilDebug.LogFuncCallOut("DumpEnvelopProp", "DumpEnvelopProp");
        }


        public void LogSenderProp(MailItem MailItem)
        {
            utilDebug.LogFuncCallIn("LogSenderProp", "LogSenderProp");
            // The empty-string prefix only turns the address into a string for the log call.
            utilDebug.LogMsg("" + MailItem.FromAddress.ToString(), "prop");
            utilDebug.LogFuncCallOut("LogSenderProp", "LogSenderProp");
        }

        /// <summary>
        /// Only logs entry and exit; the catch guards those logging calls.
        /// </summary>
        public void OnSubmittedMessageHandler(QueuedMessageEventSource src, QueuedMessageEventArgs args)
        {
            try
            {
                utilDebug.LogFuncCallIn("hookE12RoutingAgent::OnSubmittedMessageHandler()", "hookE12RoutingAgent::OnSubmittedMessageHandler()");

                utilDebug.LogFuncCallOut("hookE12RoutingAgent::OnSubmittedMessageHandler()", "hookE12RoutingAgent::OnSubmittedMessageHandler()");
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "hookE12RoutingAgent::OnRoutedMessageHandler");
            }
        }

        /// <summary>
        /// On a mail's first pass this handler may fork off non-group recipients and scans once;
        /// then, based on the policy match properties left by the scan, it may pick one policy
        /// group, fork the matching recipients and scan again. Forked mail skips the first pass and
        /// goes straight to policy handling.
        /// </summary>
        public void ResolvedMessageEventHandler(ResolvedMessageEventSource src, QueuedMessageEventArgs args)
        {
            utilDebug.LogFuncCallIn("hookE12RoutingAgent::ResolvedMessageEventHandler()", "hookE12RoutingAgent::ResolvedMessageEventHandler()");
            LogRecipientInfo(args.MailItem);
            DumpEnvelopProp(args.MailItem);
            // DeleteMail on this wrapper acts through the event source of this resolved event.
            hookE12MailActionRoutingAgent mailActionRoutingAgent = new hookE12MailActionRoutingAgent(src);

            hookE12MailItem hookmailItem = new hookE12MailItem(args.MailItem);

            bool hasGlobalAcceptPolicyMatched = false;

            // Both start true, but every use below is preceded by a call that overwrites them
            // through out.
            bool isGlobalAcceptMatched = true;
            bool isPolicyMatched = true;
            // Recognized by the fork-server property matching this host; the result is also stored
            // on the item for later steps to read.
            bool isForkedMail = IsForkedMailofCurrentServer(hookmailItem);
            hookmailItem.SetIsForkedMail(isForkedMail);

            ///////////////////
            // Start now process
            ///////////////////
            if (!isForkedMail)
            {
                // The stamp is written before Fork; any message that reaches this handler with
                // this server's name in that property is treated as forked and skips this branch.
                if (hookmailItem.HasGroupRecipients())
                {
                    try
                    {
                        AddForkedStamp(hookmailItem);
                        // Fork failures are only logged, so the scan below still runs on the
                        // message even if no copy was made.
                        ForkForNoGroupRecipient(src, hookmailItem);

                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "hookE12RoutingAgent::ResolvedMessageEventHandler()");
                    }

                }

                // First scan of the mail; it may delete the mail or set its stamp and policy
                // groups.
                m_ITransportAgent.IncomingMail(mailActionRoutingAgent, hookmailItem, null);

                // With ||, when the first check returns true the second is skipped; both out
                // values are computed again below, so nothing depends on the skipped one.
                if (hookmailItem.CheckPolicyMatchProperty(true, out isGlobalAcceptMatched) ||
                hookmailItem.CheckPolicyMatchProperty(false, out isPolicyMatched))
                {
                    hasGlobalAcceptPolicyMatched = true;
                }
            }
            else
            {
                // Forked copies were already scanned, so they go straight to the policy decisions.
                hasGlobalAcceptPolicyMatched = true;

            }

            if (hasGlobalAcceptPolicyMatched)
            {

                // Both values are recomputed after the scan, and the branches below depend on the
                // pairs (return value, out value) for global accept and for content policy.
                bool isGACheckPassed = hookmailItem.CheckPolicyMatchProperty(true, out isGlobalAcceptMatched);
                bool isCASMatched = hookmailItem.CheckPolicyMatchProperty(false, out isPolicyMatched);

                //global accept but no policy matched, fork it
                if (isGACheckPassed && (!isGlobalAcceptMatched))
                {
                    // Case where the global-accept check applies but did not match: one group
                    // result is chosen, and when splitting is needed the matching recipients are
                    // forked off first; no scan runs in this case.
                    if (hookmailItem.IsNeedForMailSplitting(true))
                    {
                        hookmailItem.GetOnePolicyGroupResult(true);
                        AddForkedStamp(hookmailItem);
                        ForkForPolicy(src, hookmailItem);
                    }
                    else
                    {
                        hookmailItem.GetOnePolicyGroupResult(true);
                    }
                }
                else
                {
                    //already global accept, doesn't check content policy any more
                    if (isGACheckPassed && isGlobalAcceptMatched)
                    {
                        if (isForkedMail)
                        {
                            // Marks a forked copy that matched global accept so the later scan can
                            // treat it accordingly.
                            hookmailItem.SetForkMailOfGlobalWL(true);
                        }

                        //check cas
                        if (!isCASMatched)
                        {
                            // Scans again only when the content policy check did not yet apply,
                            // then reads its result once more.
                            m_ITransportAgent.IncomingMail(mailActionRoutingAgent, hookmailItem, null);
                            isCASMatched = hookmailItem.CheckPolicyMatchProperty(false, out isPolicyMatched);
                        }
                    }

                    // Content policy applies but did not match: one group result is chosen and the
                    // mail is scanned again, after a fork of the matching recipients when
                    // splitting is needed.
                    if (isCASMatched && (!isPolicyMatched))
                    {
                        //policy matched,but not matched
                        if (hookmailItem.IsNeedForMailSplitting(false))
                        {
                            hookmailItem.GetOnePolicyGroupResult(false);
                            AddForkedStamp(hookmailItem);
                            ForkForPolicy(src, hookmailItem);
                            // The scan follows the fork, so it runs on the message left in this
                            // event.
                            m_ITransportAgent.IncomingMail(mailActionRoutingAgent, hookmailItem, null);
                        }
                        else
                        {
                            hookmailItem.GetOnePolicyGroupResult(false);
                            m_ITransportAgent.IncomingMail(mailActionRoutingAgent, hookmailItem, null);
                        }
                    }
                }
            }

            utilDebug.LogFuncCallOut("hookE12RoutingAgent::ResolvedMessageEventHandler()", "hookE12RoutingAgent::ResolvedMessageEventHandler()");
        }

        /// <summary>
        /// Only logs entry and exit; routed messages are not processed.
        /// </summary>
        public void RoutedMessageEventHandler(RoutedMessageEventSource src, QueuedMessageEventArgs args)
        {
            utilDebug.LogFuncCallIn("hookE12RoutingAgent::RoutedMessageEventHandler()", "hookE12RoutingAgent::RoutedMessageEventHandler()");
            utilDebug.LogFuncCallOut("hookE12RoutingAgent::RoutedMessageEventHandler()", "hookE12RoutingAgent::RoutedMessageEventHandler()");
        }
        

        #region policy related
        //policy related
        private bool IsForkedMailofCurrentServer(hookE12MailItem hookmailItem)
        {
            bool isForkMail = false;
            // The local host name is the identity written into and compared against the fork
            // property.
            string sCurServer = Dns.GetHostName();

            object objServer = null;
            // A missing property means the mail was never stamped, so it gets the full first-pass
            // handling.
            if (!hookmailItem.GetTransportProperty(g_sForkServer, out objServer))
            {
                utilDebug.LogMsg("This is not a forked mail", "IsForkedMailofCurrentServer");
                isForkMail = false;
            }
            else
            {
                // Ordinal ignore-case comparison: "HUB01" matches "hub01"; a different host's name
                // means this server processes the mail as new and, when it forks, overwrites the
                // stamp with its own name.
                if (sCurServer.Equals(objServer.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    utilDebug.LogMsg("This is a forked mail of current server", "IsForkedMailofCurrentServer");
                    isForkMail = true;
                }
                else
                {
                    utilDebug.LogMsg("This is not a forked mail and is from another hub server", "IsForkedMailofCurrentServer");
                    isForkMail = false;
                }
            }

            return isForkMail;
        }

        private void AddForkedStamp(hookE12MailItem hookmailItem)
        {
            string forkedServer = Dns.GetHostName();
            // Overwrites any earlier value, so the property always names the last server that
            // stamped the mail.
            hookmailItem.SetTransportProperty(g_sForkServer, forkedServer);
        }

        /// <summary>
        /// Forks the recipients whose positions come from the group recipient list; a null or empty
        /// list leads to no fork, and a failed fork is only logged.
        /// </summary>
        private void ForkForGroupRecipient(QueuedMessageEventSource src, hookE12MailItem hookmailItem)
        {
            List<int> posOfGroupRcp = hookmailItem.GetGroupRecipientList();

            if (null != posOfGroupRcp)
            {
                int count = posOfGroupRcp.Count;
                if (count > 0)
                {
                    IList<EnvelopeRecipient> groupRcp = new List<EnvelopeRecipient>();

                    for (int i = 0; i < count; i++)
                    {
                        // The positions are indexes into Recipients and are all read before Fork
                        // is called.
                        groupRcp.Add(hookmailItem.m_MailItem.Recipients[posOfGroupRcp[i]]);
                    }
                    try
                    {
                        src.Fork(groupRcp);
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "Fail to fork mail");
                    }

                }

            }
        }

        /// <summary>
        /// Same pattern as the group fork, but for the non-group recipient positions, and each
        /// address is logged before it is added.
        /// </summary>
        private void ForkForNoGroupRecipient(QueuedMessageEventSource src, hookE12MailItem hookmailItem)
        {
            utilDebug.LogFuncCallIn("hookE12RoutingAgent::ForkForNoGroupRecipient", "hookE12RoutingAgent::ForkForNoGroupRecipient");
            List<int> posOfNoGroupRcp = hookmailItem.GetNoGroupRecipientList();

            if (null != posOfNoGroupRcp)
            {
                int count = posOfNoGroupRcp.Count;
                if (count > 0)
                {
                    IList<EnvelopeRecipient> noGroupRcp = new List<EnvelopeRecipient>();

                    for (int i = 0; i < count; i++)
                    {
                        utilDebug.LogMsg(hookmailItem.m_MailItem.Recipients[posOfNoGroupRcp[i]].Address.ToString()
                            , "hookE12RoutingAgent::ForkForNoGroupRecipient");
                        
                        noGroupRcp.Add(hookmailItem.m_MailItem.Recipients[posOfNoGroupRcp[i]]);
                    }
                    try
                    {
                        // Fork failures are swallowed so the resolved handler carries on to its
                        // scan.
                        src.Fork(noGroupRcp);
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "Fail to fork mail");
                    }

                }

            }
            utilDebug.LogFuncCallOut("hookE12RoutingAgent::ForkForNoGroupRecipient", "hookE12RoutingAgent::ForkForNoGroupRecipient");
            
        }

        /// <summary>
        /// Collects every recipient whose address string is a key of the item's policy recipient
        /// dictionary and forks them together into one copy.
        /// </summary>
        private void ForkForPolicy(QueuedMessageEventSource src, hookE12MailItem hookmailItem)
        {
            utilDebug.LogFuncCallIn("hookE12RoutingAgent::ForkForPolicy", "hookE12RoutingAgent::ForkForPolicy");
            int nRecipientsCount = hookmailItem.m_MailItem.Recipients.Count;
            IList<EnvelopeRecipient> rcpPolicyMatched = new List<EnvelopeRecipient>();

            try
            {
                for (int i = 0; i < nRecipientsCount; ++i)
                {
                    // Matching uses the dictionary's own key comparison on Address.ToString().
                    if (hookmailItem.m_PolicyRcpAdressDict.ContainsKey(hookmailItem.m_MailItem.Recipients[i].Address.ToString()))
                    {
                        rcpPolicyMatched.Add(hookmailItem.m_MailItem.Recipients[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the collection, but recipients already collected are still
                // forked below.
                utilDebug.LogException(e, "Failed to add fork recipient");
            }
            utilDebug.LogMsg(Convert.ToString(rcpPolicyMatched.Count), "Number of Fork Recipients");
            // With no matching recipient, no fork is attempted.
            if (rcpPolicyMatched.Count > 0)
            {
                try
                {
                        src.Fork(rcpPolicyMatched);  
                }
                catch (Exception e)
                {
                    utilDebug.LogException(e, "Fail to fork mail");
                }
            }
            utilDebug.LogFuncCallOut("hookE12RoutingAgent::ForkForPolicy", "hookE12RoutingAgent::ForkForPolicy");
            return;
        }
        #endregion
    }
}
