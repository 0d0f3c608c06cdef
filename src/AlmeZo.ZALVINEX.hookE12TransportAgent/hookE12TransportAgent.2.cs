using System;
using System.IO;
using Microsoft.Exchange.Data.Transport;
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
        private hookEventLogWriteScheduler m_EventLogScheduler = new hookEventLogWriteScheduler();
        private hookE12Scanner m_Scanner = new hookE12Scanner();

        public hookE12TransportAgent()
        {
            hookE12MonitorThread.Instance.Startup();
        }

        public void IncomingMail(hookE12IMailAction mailAction, hookE12IMailItem mailItem, AgentAsyncContext callback)
        {
            utilDebug.LogFuncCallIn("hookE12TransportAgent::IncomingMail()", "hookE12TransportAgent::IncomingMail()");
            utilE12TransportScanConfig config = utilE12TransportScanConfig.Instance;
            hookXHeaderHelper helper = config.XHeaderHelper;

            if (!hookE12MonitorThread.Instance.IsZalvinexStarted())
            {
                // The mail passes unscanned; the scheduler writes the event at most once an hour.
                m_EventLogScheduler.WriteEventLog(utilEventLog.EVTID_ZALVINEX_SERVICE_NOT_STARTED, resE12Hook.strings.IDS_EVTID_ZALVINEX_SERVICE_NOT_STARTED);
                utilDebug.LogOpFail("Scanner not started, mail passes unscanned", "hookE12TransportAgent::IncomingMail()");
            }
            else if (!hookE12MonitorThread.Instance.IsSMTPEnabled())
            {
                utilDebug.LogMsg("SMTP scanning disabled, mail passes", "hookE12TransportAgent::IncomingMail()");
            }
            else if (config.IsSkipJournalReport && mailItem.GetHeader("X-MS-Journal-Report") != null)
            {
                utilDebug.LogMsg("Journal report, not scanned", "hookE12TransportAgent::IncomingMail()");
            }
            else if (config.TrustTransportScan && mailItem.GetHeader(helper.GetTrustScanHeader()) != null)
            {
                utilDebug.LogMsg("Scanned and trusted at transport level already", "hookE12TransportAgent::IncomingMail()");
            }
            else
            {
                byte[] mime = mailItem.GetMimeContent();
                if (mime.Length > config.MaxMIMEStreamSize)
                {
                    // Over the allowed size the configured action applies, without a scan.
                    utilDebug.LogMsg("Mail over MaxAllowedSmtpMessageSize: " + mime.Length, "hookE12TransportAgent::IncomingMail()");
                    if (config.DefaultOverSizeMailAction == utilE12TransportScanConfig.OVER_SIZE_SMTP_ACTION_DELETE)
                        mailAction.DeleteMail();
                }
                else
                {
                    if (config.DumpMailBetweenTransportScan)
                    {
                        string dump = Path.Combine(config.HomeDir, "SmtpDump");
                        Directory.CreateDirectory(dump);
                        File.WriteAllBytes(Path.Combine(dump, Guid.NewGuid().ToString("N") + ".eml"), mime);
                    }
                    hookE12ScanResult result = m_Scanner.ScanMail(mime, mailItem.GetSender(), mailItem.GetRecipientAddresses());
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
                        mailItem.SetPolicyGroups(result.PolicyGroups);
                    }
                }
            }
            utilDebug.LogFuncCallOut("hookE12TransportAgent::IncomingMail()", "hookE12TransportAgent::IncomingMail()");
        }

        public void Dispose()
        {
            m_Scanner.Dispose();
            hookE12MonitorThread.Instance.Dispose();
        }
    }
}
