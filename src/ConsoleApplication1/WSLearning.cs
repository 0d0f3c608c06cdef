/*
 * Trains a native writing-style learning engine on sent mail pulled from the Exchange mailboxes
 * named in an XML command-line argument. Main parses the configuration and sets up the engine and
 * proxy. For each mailbox it then finds the Sent Items through EWS and queues each message's MIME
 * bytes into an HPUItem appended to hpuList. A single learning thread takes the first HPUItem,
 * feeds its MIME to the engine and removes the item once drained, while a progress thread prints
 * the first item's count every second. All three threads share hpuList and resultList under
 * mimeMutex, a semaphore caps queued messages at 50, and allDone tells the workers to quit once
 * the list is empty.
 */
namespace ConsoleApplication1
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Xml.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Microsoft.Exchange.WebServices.Data;
    using Microsoft.Win32;

    class WSLearning
    {
        /// <summary>
        /// Work queue of mailboxes. Main appends with Add and writes to Last(), the learning and
        /// progress threads read First(), and only the learning thread removes, always at index 0.
        /// Guarded by mimeMutex.
        /// </summary>
        private static List<HPUItem> hpuList = new List<HPUItem>();
        /// <summary>
        /// Per-mailbox outcome keyed by the mailbox name from the configuration. Add throws on a
        /// repeated key, so each name must be added once. printResult writes every entry.
        /// </summary>
        private static Dictionary<string, LearningResult> resultList = new Dictionary<string, LearningResult>();

        /// <summary>
        /// Guards hpuList, resultList and the HPUItem objects among Main, the learning thread and
        /// the progress thread. A Mutex is owned by the thread that took it and must be released by
        /// that same thread.
        /// </summary>
        private static Mutex mimeMutex = new Mutex();
        /// <summary>
        /// Set by Main after the last mailbox is queued. Each worker exits only when it sees this
        /// true and hpuList empty.
        /// </summary>
        private static bool allDone = false;
        /// <summary>
        /// Counts free slots for queued MIME messages. Main waits once before each AddMime and the
        /// learning thread releases once per dequeued message, so at most 50 messages sit in memory
        /// unprocessed.
        /// </summary>
        private static Semaphore sem = new Semaphore(50, 50);


        /// <summary>
        /// One of ERROR_CMD, ERROR_MAILBOX or ERROR_TMASE, printed by exitWithErrors after the
        /// error tag.
        /// </summary>
        private static int errorType = 0;
        /// <summary>
        /// When true at the end of Main, the run ends through exitWithErrors with exit code -1.
        /// </summary>
        private static bool errors = false;
        /// <summary>
        /// Last mailbox reported by the progress thread, so the target line is printed once per
        /// change of the head mailbox.
        /// </summary>
        private static string last_mbx = null;

        public const string REGISTRY_KEY_DOTNET_FRAMEWORK_V40FULL_PATH = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        public const string REGISTRY_KEY_TLS12_PATH = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Server";

        public const string localEWS = "https://localhost:444/EWS/Exchange.asmx";
        public const string zalvinexRegCV = @"SOFTWARE\AlmeZo\ScanMail for Exchange\CurrentVersion";
        public const string zalvinexRegEWSInternalUrl = @"EWSInternalUrl";

        /// <summary>
        /// Every line on standard output meant for the caller starts with this tag, then one of the
        /// PROGRESS_TYPE values, separated by semicolons.
        /// </summary>
        public const string progressTag = "wslearning_progress";
        public const string PROGRESS_TYPE_INIT = "init";
        public const string PROGRESS_TYPE_TARGET = "target";
        public const string PROGRESS_TYPE_PROCESS = "process";
        public const string PROGRESS_TYPE_END = "success";
        public const string PROGRESS_TYPE_END_ERROR = "error";
        public const string PROGRESS_TYPE_RESULT = "result";

        /// <summary>
        /// Codes appended to LearningResult.error as "kind:code-" pairs. For example, a small
        /// mailbox gets "1:1-" and a mailbox learned under 60 percent gets "2:2-".
        /// </summary>
        public const string RESULT_WARNING = "1";
        public const string RESULT_ERROR = "2";
        public const string WARNING_MESSAGE = "1";
        public const string ERROR_MESSAGE = "2";
        public const string strProcessMailboxPre = "Process mailbox: ";
        public const string strProcessFinished = "Writing style manual training completed.";
        public const string strProcessFinishedWithErr = "Writing style manual training completed with errors. Check the log file under Debug directory.";

        public const int ERROR_CMD = 1;
        public const int ERROR_MAILBOX = 2;
        public const int ERROR_TMASE = 3;

        /// <summary>
        /// Mailboxes with fewer found items than this get a warning in LearningTh instead of the
        /// percentage check.
        /// </summary>
        public const int MINIMUN_EMAIL_NUMBER_LEARNING = 300;


        // mime content -> bool char *, int
        [DllImport("WSLearningLib.dll")]
        private static extern bool Learning(byte[] mailMimeContent, int contentLen);

        // mailbox -> bool 
        [DllImport("WSLearningLib.dll")]
        private static extern bool SetTarget(string target, int contentLen);

        // engine init -> bool char *, char *, char *, char *(EngineHome), int 
        [DllImport("WSLearningLib.dll")]
        private static extern bool InitEngine(string ac, string pn, string pv, string homeDir, int logLevel);

        //  engine uninit
        [DllImport("WSLearningLib.dll")]
        private static extern bool UninitEngine();

        // write log
        [DllImport("WSLearningLib.dll")]
        private static extern bool Log(string log);

        // set proxy
        [DllImport("WSLearningLib.dll")]
        private static extern bool SetProxy(string server, int port, string user, string password, bool socks5);

        // check network
        [DllImport("WSLearningLib.dll")]
        private static extern bool CheckNetwork();

        /// <summary>
        /// Signature of HPUItem.PrintProgress. The argument is the item's processed count.
        /// </summary>
        private delegate void MethodPrintProgress(int processed);

        /// <summary>
        /// Runs the whole job and ends the process through exit or exitWithErrors, which call
        /// Environment.Exit, so no code after those calls runs.
        /// </summary>
        private static void Main(string[] args)
        {

            try {

                // Failure to create the Debug directory is ignored and the run continues.
                if (!System.IO.Directory.Exists("Debug")) {

                    System.IO.Directory.CreateDirectory("Debug");

                }

            } catch (Exception) { }

            // command line check... 
            if (args.Length != 1)
            {
                // Any argument count other than one ends the run here with ERROR_CMD, because
                // exitWithErrors does not return.
                Console.WriteLine("Usage: WSLearning.exe [XML format configuration]");
                Log("Wrong commandline ");
                errorType = ERROR_CMD;
                exitWithErrors();
            }

            string xmlConfigText = args[0] ?? "";

            XElement xmlConfig = null;

            var mails = default(string[]);
            string AC = null;
            string HomeDir = null;
            int TMASElog = 0;

            try {

                xmlConfig = XElement.Parse(xmlConfigText);

                // MBXList is a semicolon-separated list of SMTP addresses. Distinct drops exact
                // repeats, so "a;a;b" gives two mailboxes and resultList.Add sees each name once.
                // A missing element or a non-numeric TMASElog throws and ends the run with
                // ERROR_CMD.
                mails = xmlConfig.Element("MBXList").Value.Split(';').Distinct().ToArray();
                AC = xmlConfig.Element("AC").Value;
                HomeDir = xmlConfig.Element("HomeDir").Value;
                TMASElog = int.Parse(xmlConfig.Element("TMASElog").Value);

            } catch (Exception e) {

                Log("Exception: " + e.Message);

                errorType = ERROR_CMD;
                exitWithErrors();
            }

            // Init line format: tag;init;mailbox count.
            Console.WriteLine(progressTag + ";" + PROGRESS_TYPE_INIT + ";" + mails.Length);
            Log(mails.Length + " mailboxes will be processed...");

            // init the engine
            if (!InitEngine(AC, xmlConfig.Element("ProductName").Value, xmlConfig.Element("ProductVersion").Value, HomeDir, TMASElog))
            {
                // Engine init failure ends the run with ERROR_TMASE before any mailbox is read.
                Log("Engine init failed");
                errorType = ERROR_TMASE;
                exitWithErrors();
            }

            // proxy settings

            if (xmlConfig.Element("Proxy").Element("Enable").Value == "1")
            {
                bool SOCKS5 = false;
                if (xmlConfig.Element("Proxy").Element("Socks5").Value == "1")
                {
                    SOCKS5 = true;
                }
                // Proxy values are passed to the native engine only when Enable is exactly "1".
                // Port must parse as an integer.
                SetProxy(xmlConfig.Element("Proxy").Element("Server").Value, int.Parse(xmlConfig.Element("Proxy").Element("Port").Value), xmlConfig.Element("Proxy").Element("User").Value, xmlConfig.Element("Proxy").Element("Password").Value, SOCKS5);
            }


            // TLS 1.2 is forced only when the registry shows both .NET 4 Full and an enabled TLS
            // 1.2 server protocol; otherwise the default protocol set is kept. The callback
            // applies to every HTTPS request in the process, including EWS calls.
            if (CheckSupportTLS12Requirement())
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CertificateValidationCallBack);


            // One service object is reused for all mailboxes; its impersonated user and Url are
            // replaced per mailbox.
            ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
            var mailn = 0;

            // Learning thread start.
            var learningThreadPool = new LearningThreadPool();
            // Workers start before any mail is fetched. They sleep while hpuList is empty and stay
            // alive until allDone is set.
            learningThreadPool.Start();

            Thread progressThread = new Thread(PrintProgressTh);
            progressThread.Start();

            Log("Learning thread start.");

            // use ews
            foreach (var mailbox in mails)
            {

                var mailboxName = mailbox;
                mailn++;

                Log(strProcessMailboxPre + mailboxName);
                // Impersonation by SMTP address makes the following FindItems and load calls act
                // on this mailbox.
                service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailboxName);

                try {

                    // The endpoint is resolved again for every mailbox. Any exception here falls
                    // back to the fixed localhost address on port 444.
                    string posEws = GetLocalEWSPos();

                    if (!string.IsNullOrEmpty(posEws)) {

                        service.Url = new Uri(posEws);

                    } else {

                        service.AutodiscoverUrl(mailboxName);
                    }
                        
                    
                } catch (Exception e) {

                    Log("Exception: " + e.Message);
                    Log("Try local EWS: https://localhost:444/EWS/Exchange.asmx");
                    service.Url = new Uri(localEWS);

                }

                // read 10 mails in batch
                int batchSize = 10;

                var mbx = new Mailbox(mailboxName);
                // Sent Items of the impersonated mailbox is the only folder read.
                var folderId = new FolderId(WellKnownFolderName.SentItems, mbx);

                // The first pass uses an 800-item page only to count items, so totalCount is at
                // most 800 for a mailbox.
                var view = new ItemView(800);
                int totalCount = 0;
                bool continueTry = false;
                bool bExceptionError = false;

                // The counting loop runs at most twice. A failure on a non-local Url switches to
                // localEWS and retries; a failure already on localEWS records an error result and
                // stops.
                do
                {
                    try
                    {
                        continueTry = false;
                        var findResults = service.FindItems(folderId, view);

                        totalCount = findResults.Count();
                    }

                    catch (Exception e)
                    {
                        Log("Exception: " + e.Message);

                        if (!service.Url.OriginalString.Equals(localEWS))
                        {
                            Log("Current EWS: " + service.Url);
                            Log("Try local EWS: https://localhost:444/EWS/Exchange.asmx");
                            service.Url = new Uri(localEWS);

                            continueTry = true;
                            continue;
                        }
                        else
                        {
                            Log("Already switch EWS, still failed.");
                            continueTry = false;


                            // errorType is set here only if no earlier error was flagged, but any
                            // failure leaves errors true so the run ends with exit code -1.
                            if (!errors)
                            {
                                errors = true;
                                errorType = ERROR_MAILBOX;
                            }

                            LearningResult result = new LearningResult();
                            string message = e.Message;

                            // Keeps the message up to its first period unless that period is the
                            // last character. For example, "Mailbox not found. Details follow"
                            // becomes "Mailbox not found."
                            int indexOfDec = message.IndexOf('.');
                            if (indexOfDec != -1 && indexOfDec != message.Length - 1)
                            {
                                message = message.Substring(0, indexOfDec + 1);
                            }

                            // Entries take the form "kind:text-", and ERROR_MESSAGE marks this one
                            // as an error rather than a warning.
                            result.error += ERROR_MESSAGE + ":" + message + "-";

                            // resultList is shared with the learning thread, so this write takes
                            // mimeMutex.
                            mimeMutex.WaitOne();
                            resultList.Add(mailboxName, result);
                            mimeMutex.ReleaseMutex();
 
                            bExceptionError = true;
                        }
                    }

                } while (continueTry == true);

                // An empty folder and a failed lookup both skip queuing. Only the empty case adds
                // a zero result here, because the failed case already added one and a second Add
                // would throw.
                if (totalCount == 0)
                {
                    if (!bExceptionError)
                    {
                        LearningResult result = new LearningResult();
                        result.total = 0;
                        result.processed = 0;
                        result.error = "No";

                        mimeMutex.WaitOne();
                        resultList.Add(mailboxName, result);
                        mimeMutex.ReleaseMutex();
                    }

                    continue;
                }

                Log("To process count: " + totalCount);

                LearningResult resultNormal = new LearningResult();
                resultNormal.total = totalCount;
                resultNormal.processed = 0;

                // thread safe
                mimeMutex.WaitOne();
                // The result entry and the HPUItem are added under one lock hold, so the learning
                // thread never sees the item without the result it indexes by mailbox name.
                resultList.Add(mailboxName, resultNormal);

                var hpu = new HPUItem();
                hpu.mailBox = mailboxName;
                // Copies are taken so the delegate prints this mailbox's position and count.
                var lambda_mailn = mailn;
                var lambda_count = totalCount;

                hpu.PrintProgress = delegate(int processed)
                {
                    // Process line format: tag;process;mailbox position;mailbox
                    // count;mailbox;processed;found items. For example, the second of three
                    // mailboxes with 5 of 23 done prints ";2;3;<mailbox>;5;23".
                    var progress = lambda_mailn + ";" + mails.Length + ";" + mailboxName + ";" + processed + ";" + lambda_count;
                    Console.WriteLine(progressTag + ";"+ PROGRESS_TYPE_PROCESS + ";" + progress);
                };

                // Appended at the tail. The learning thread works only on the head, so mailboxes
                // are processed in order.
                hpuList.Add(hpu);
                mimeMutex.ReleaseMutex();

                //foreach read data in batch and feed the engine
                for (int offset = 0; offset < (totalCount + batchSize - 1) / batchSize; ++offset)
                {
                    // Pages hold batchSize items. A totalCount of 23 gives (23 + 9) / 10 = 3 pages
                    // at offsets 0, 10 and 20, the last holding 3 items.
                    view.PageSize = batchSize;
                    view.Offset = offset * batchSize;

                    // Each page gets two attempts. After the first failure, tryTimes-- > 0 is
                    // true; after the second it is false, and continue jumps to that test. Only
                    // the second failure records a warning, and success breaks out.
                    int tryTimes = 1;
                    do
                    {
                        try
                        {
                            var findResults = service.FindItems(folderId, view);     
                            bool foundResult = findResults.Count() > 0;

                            if (foundResult)
                            {
                                // find mime data
                                PropertySet psProps = new PropertySet();
                                psProps.Add(ItemSchema.MimeContent);
                                psProps.Add(ItemSchema.DateTimeReceived);
                                psProps.Add(ItemSchema.DateTimeCreated);
                                psProps.Add(ItemSchema.DateTimeSent);
                                psProps.Add(ItemSchema.InternetMessageHeaders);
                                psProps.Add(ItemSchema.Subject);
                                // Find results carry no MIME body, so the listed properties are
                                // loaded for the whole page in one batched request before
                                // MimeContent is read.
                                service.LoadPropertiesForItems(findResults.Items, psProps);

                                foreach (var item in findResults.Items)
                                {
                                    // The semaphore is taken before the mutex, so Main blocks here
                                    // while 50 messages are queued without holding the lock the
                                    // learning thread needs to drain them.
                                    sem.WaitOne();
                                    mimeMutex.WaitOne(); // mutex
                                    try
                                    {
                                        // Last() is this mailbox's item, because Main is the only
                                        // adder and the learning thread cannot remove it before
                                        // MarkAllRead.
                                        hpuList.Last().AddMime(item.MimeContent.Content);
                                    }
                                    catch (Exception e)
                                    {
                                        Log("No mime for this mail " + item.Subject);
                                        // No message was queued, so the slot taken above is given
                                        // back.
                                        sem.Release();
                                    }

                                    mimeMutex.ReleaseMutex();
                                }
                            }

                        }
                        catch (Exception e)
                        {
                            if (tryTimes == 0)
                            {
                                string message = e.Message;

                                int indexOfDec = message.IndexOf('.');
                                if (indexOfDec != -1 && indexOfDec != message.Length - 1)
                                {
                                    message = message.Substring(0, indexOfDec + 1);
                                }

                                // A page that fails both attempts is recorded as a warning, and
                                // its items are skipped before the next page is tried.
                                resultList[mailboxName].error += WARNING_MESSAGE + ":" + message + "-";
                            }

                            Log("Exception: " + e.Message);
                            continue;
                        }


                        break;
                    } while (tryTimes-- > 0);
                }

                // mark as all read ...
                mimeMutex.WaitOne();
                // Tells the item no more MIME will arrive; AllProcessed can become true only after
                // this call.
                hpuList.Last().MarkAllRead();
                mimeMutex.ReleaseMutex();
            }

            // All done...
            allDone = true;

            // Both joins wait for the workers to drain hpuList after allDone, so the engine is
            // uninitialised only after learning has stopped.
            learningThreadPool.Join();
            progressThread.Join();
            Log("Learning thread quit.");

            // uninit engine
            UninitEngine();

            // errors may have been set by Main or by the learning thread's percentage check.
            if (errors)
                exitWithErrors();
            else
                exit();
        }


        /// <summary>
        /// Once a second, prints a target line when the head mailbox changes and a process line
        /// with the head's processed count. Exits when hpuList is empty and allDone is set. Items
        /// removed between ticks are never shown, so a small mailbox may get no lines.
        /// </summary>
        private static void PrintProgressTh()
        {
            while (true)
            {
                mimeMutex.WaitOne();
                if (hpuList.Count != 0)
                {

                    if (hpuList.First().mailBox != last_mbx)
                    {
                        last_mbx = hpuList.First().mailBox;
                        Console.WriteLine(progressTag + ";"+ PROGRESS_TYPE_TARGET + ";" + last_mbx);
                    }
                        
                    hpuList.First().PrintProgress(hpuList.First().processed);
                } else {
                    if (allDone)
                    {
                        mimeMutex.ReleaseMutex();
                        return;
                    }
                }

                mimeMutex.ReleaseMutex();

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Consumes the head HPUItem. It sends the mailbox's target to the engine once, takes one
        /// MIME message under the lock, learns it outside the lock and then records the outcome.
        /// When the head is drained and fully processed, it grades the mailbox and removes it. It
        /// sleeps one second whenever there is nothing to take and returns once allDone is set and
        /// the list is empty.
        /// </summary>
        private static void LearningTh()
        {
            // Carries the message from GetMime to Learning across the unlock. It is passed to
            // Learning only when GetMime returned true.
            byte[] mime = new byte[1];

            while (true)
            {
                var should_sleep = false;
                mimeMutex.WaitOne();


                if (hpuList.Count != 0)
                {
                    var hpu = hpuList.First();

                    if (hpu.IsNew())
                    {
                        // The target string is "1;" plus the mailbox, passed with its character
                        // length.
                        var target = "1" + ";" + hpu.mailBox;
                        if (!SetTarget(target, target.Length))
                        {
                            // If SetTarget fails the loop starts over. IsNew has already cleared
                            // its flag, so the next pass goes straight to GetMime.
                            mimeMutex.ReleaseMutex();
                            continue;
                        }
                    }

                    if (hpu.GetMime(out mime))
                    {
                        // One queue slot is freed per dequeued message, letting Main queue
                        // another.
                        sem.Release();
                    } else {
                        if (hpu.AllProcessed())
                        {

                            String s = hpu.mailBox;
                            // Grading order matters. Under 300 found items gives a warning
                            // whatever was processed. Otherwise, under 60 percent learned is an
                            // error; for example, 299 of 500 gives 29900 / 500 = 59. Otherwise any
                            // shortfall is a warning. A zero total matches none of the branches.
                            if (resultList[s].total != 0 && resultList[s].total < MINIMUN_EMAIL_NUMBER_LEARNING)
                            {
                                resultList[s].error += WARNING_MESSAGE + ":" + RESULT_WARNING + "-";
                            }
                            else if (resultList[s].total != 0 && resultList[s].processed * 100 / resultList[s].total < 60)
                            {
                                errors = true;
                                errorType = ERROR_MAILBOX;
                                resultList[s].error += ERROR_MESSAGE + ":" + RESULT_ERROR + "-";
                            }
                            else if (resultList[s].processed < resultList[s].total)
                            {
                                resultList[s].error += WARNING_MESSAGE + ":" + RESULT_WARNING + "-";
                            }

                            // remove this mailbox from the list
                            hpuList.RemoveAt(0);
                        }

                        // Also checked after a removal, so the thread can end without another
                        // sleep.
                        if (allDone && hpuList.Count == 0)
                        {
                            mimeMutex.ReleaseMutex();

                            return;
                        }

                        should_sleep = true;      
                    }

                }
                else {
                    if (allDone)
                    {
                        mimeMutex.ReleaseMutex();
                        return;
                    }
                    should_sleep = true;
                }

                mimeMutex.ReleaseMutex();

                if (should_sleep)
                {
                    Thread.Sleep(1000);
                }
                else
                {                                  
                    // The engine call runs outside the lock so Main can keep queuing meanwhile.
                    // The outcome is charged to the head mailbox, which only this single thread
                    // removes, and not while curProcessing is nonzero.
                    bool bLearned = Learning(mime, mime.Length);
                    mimeMutex.WaitOne();
                    if (bLearned)
                    {
                        resultList[hpuList.First().mailBox].processed++;
                    }
                    else
                    {
                        resultList[hpuList.First().mailBox].process_failed++;
                    }

                    // ProcessDone lowers curProcessing, which AllProcessed needs at zero, and
                    // raises the count the progress thread prints.
                    hpuList.First().ProcessDone();
                    mimeMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Prints the success line and all results, then ends the process with code 0.
        /// </summary>
        private static void exit()
        {
            Console.WriteLine(progressTag + ";" + PROGRESS_TYPE_END);
            printResult();

            Log(strProcessFinished);

            System.Environment.Exit(0);
        }

        private static void printResult()
        {
            foreach (var e in resultList.Keys)
            {

                // An empty error string is printed as "No". Result line format:
                // tag;result;mailbox;found items;learned;errors.
                if (resultList[e].error.Length == 0)
                {
                    resultList[e].error = "No";
                }

                Console.WriteLine(progressTag + ";" + PROGRESS_TYPE_RESULT + ";" + e + ";" + resultList[e].total + ";" + resultList[e].processed + ";" + resultList[e].error);
            }
        }

        /// <summary>
        /// The error line carries errorType, and the results gathered so far are still printed
        /// before exiting with -1. Called both before the workers exist and at the end of Main.
        /// </summary>
        private static void exitWithErrors()
        {
            Console.WriteLine(progressTag + ";" + PROGRESS_TYPE_END_ERROR + ";" + errorType);
            printResult();

            Log(strProcessFinishedWithErr);

            System.Environment.Exit(-1);
        }



        /// <summary>
        /// Per-mailbox queue of MIME messages between Main and the learning thread. Its status
        /// moves from 0 to ALL_READ when Main stops adding, then to ALL_PROCESSING once the queue
        /// empties after that. Callers hold mimeMutex around every member.
        /// </summary>
        class HPUItem
        {
            /// <summary>
            /// Returns true on the first call only, so the target is set once per mailbox.
            /// </summary>
            public bool IsNew()
            {
                if (newItem) {

                    newItem = false;
                    return true;
                }
                return false;
            }

            static int ALL_READ = 1;
            static int ALL_PROCESSING = 2;

            public void MarkAllRead()
            {
                status = ALL_READ;
            }

            /// <summary>
            /// Dequeues one message and counts it as in progress. The switch to ALL_PROCESSING
            /// happens only on a dequeue that empties the queue after MarkAllRead.
            /// </summary>
            public bool GetMime(out byte[] mime)
            {
                if (mimeQ.Count > 0)
                {
                    mime = mimeQ.Dequeue();
                    curProcessing++;

                    if (status == ALL_READ && mimeQ.Count == 0)
                    {
                        status = ALL_PROCESSING;
                    }

                    return true;
                }

                mime = null;
                return false;
            }

            public void AddMime(byte[] mime)
            {
                mimeQ.Enqueue(mime);
            }

            public void ProcessDone()
            {
                processed++;
                curProcessing--;
            }

            public bool AllProcessed()
            {

                // True once Main has finished, the queue has emptied after that, and every taken
                // message has been reported through ProcessDone.
                return (curProcessing == 0) && (status == ALL_PROCESSING);
            }

            public string mailBox = null;
            private Queue<byte[]> mimeQ = new Queue<byte[]>();
            private int status = 0;
            private int curProcessing = 0;
            private bool newItem = true;
            /// <summary>
            /// Count of finished messages, learned or not, shown by the progress thread.
            /// </summary>
            public int processed = 0;
            public MethodPrintProgress PrintProgress = null;
        }

        /// <summary>
        /// Per-mailbox totals. total is the found item count, processed counts engine successes,
        /// process_failed counts engine failures, and error accumulates "kind:text-" entries.
        /// </summary>
        class LearningResult
        {

            public int total = 0;
            public int processed = 0;
            public int process_failed = 0;

            public string error = "";

        }


        class LearningThreadPool
        {
            /// <summary>
            /// With one thread, no other worker can remove the head item while its message is being
            /// learned.
            /// </summary>
            private int threadCount = 1;

            private List<Thread> pool = new List<Thread>();

            public LearningThreadPool()
            {

                for (int i = 0; i < threadCount; ++i)
                {
                    pool.Add(new Thread(LearningTh));
                }
            }

            public void Start()
            {
                foreach (Thread th in pool)
                {
                    th.Start();
                }
            }

            public void Join()
            {
                foreach (Thread th in pool)
                {
                    th.Join();
                }
            }
        }

        /// <summary>
        /// Reads the EWS URL from the registry value zalvinexRegEWSInternalUrl under zalvinexRegCV.
        /// If that value is absent or empty, it builds the URL from the local FQDN on port 444, and
        /// any exception yields localEWS. The result is never empty.
        /// </summary>
        public static string GetLocalEWSPos()
        {
            string url = string.Empty;

            try
            {
                using (RegistryKey scmainRoot = Registry.LocalMachine.OpenSubKey(zalvinexRegCV))
                {
                    if (null != scmainRoot)
                    {
                        if (null != scmainRoot.GetValue(zalvinexRegEWSInternalUrl))
                        {
                            url = scmainRoot.GetValue(zalvinexRegEWSInternalUrl).ToString();

                            if (url.Length > 0)
                            {
                                Log("Read EWS Internal Url from registry key, value: " + url);
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(url))
                {
                    // 2. pos should be https://[ComputerName].fqdn:444/EWS/Exchange.asmx
                    url = "https://" + GetLocalFQDN() + ":444";
                    

                    url += "/EWS/Exchange.asmx";
                }
            }
            catch (Exception e)
            {
                Log("Exception: Utilities.GetLocalEWSPos(), use local ews pos" + e.Message);
                url = localEWS;
            }

            Log("Local EWS: " + url);

            return url;
        }


        /// <summary>
        /// Joins the host name and the machine's domain with a dot unless the host name already
        /// ends with that domain, compared case-insensitively. A failed domain lookup leaves the
        /// bare host name; a failed host lookup returns "localhost".
        /// </summary>
        static string GetLocalFQDN()
        {
            string fqdn = string.Empty;
            string cn = string.Empty;
            try
            {
                fqdn = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch { }

            try
            {
                cn = System.Net.Dns.GetHostName();
                if (!string.IsNullOrEmpty(fqdn))
                {
                    if (!cn.ToLowerInvariant().EndsWith("." + fqdn.ToLowerInvariant()))
                        cn = cn + "." + fqdn;
                }
            }
            catch
            {
                cn = "localhost";
            }

            return cn;
        }

        /// <summary>
        /// True only if the .NET 4 Full key has a Release value and the TLS 1.2 Server key has a
        /// nonzero Enabled value. Any missing key or value gives false.
        /// </summary>
        static bool CheckSupportTLS12Requirement()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_DOTNET_FRAMEWORK_V40FULL_PATH))
            {
                if (key == null || key.GetValue("Release") == null)
                    return false;
            }

            using (RegistryKey keyTLS12 = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_TLS12_PATH))
            {
                if (keyTLS12 == null)
                    return false;

                object enabled = keyTLS12.GetValue("Enabled");
                if (enabled == null)
                    return false;

                // Enabled is read as a DWORD; a value of another type makes this cast throw.
                int tls12Enabled = (int)enabled;
                if (tls12Enabled == 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts a server certificate only when there are no SSL policy errors. Every other path
        /// returns false, including self-signed certificates with an untrusted root and name
        /// mismatches.
        /// </summary>
        static private bool CertificateValidationCallBack(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // If there are errors in the certificate chain, look at each error to determine the cause.
            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot))
                        {
                            // A self-signed certificate with an untrusted root is refused below.
                            continue;
                        }
                        else
                        {
                            if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                return false;
                            }
                        }
                    }
                }

                // When processing reaches this line, the only errors in the certificate chain are 
                // untrusted root errors for self-signed certificates. These certificates are not
                // trusted, so return false.
                return false;
            }
            else
            {
                // In all other cases, such as a server name that does not match the name on the
                // certificate, return false.
                return false;
            }
        }

    }
}
