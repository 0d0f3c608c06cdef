/*
 * Holds transport-scan settings read from one HKLM registry key and serves them from a single
 * process-wide instance. The constructor does a forced read, then starts a utilRegistryMonitor on
 * the same key, and each change it reports causes a non-forced reread on the monitor thread. A
 * ReaderWriterLock guards the fields: every property takes a reader lock, and RefreshRegistry
 * holds the writer lock for the whole reread, so a reader never sees a partly updated set. Most
 * reads pass a field's current value as the fallback, so a missing or wrongly typed entry keeps
 * the last good value rather than resetting it.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using System.IO;


namespace AlmeZo.ZALVINEX.Utilities
{
	public sealed class utilE12TransportScanConfig : IDisposable
	{
        public enum VIRUS_SCAN_METHOD
        {
            VS_CONVENTIONAL_SCAN = 0,
            VS_SMART_SCAN
        }

        public enum VIRUS_SCAN_STAMP_MODE
        {
            VS_STAMP_MODE_UNKNOWN = 0,
            VS_STAMP_MODE_VARIANT_VENDOR_VARIANT_VERSION = 1,
            VS_STAMP_MODE_VARIANT_VENDOR_FIXED_VERSION = 2,
            VS_STAMP_MODE_FIXED_VENDOR_VARIANT_VERSION = 3,
            VS_STAMP_MODE_FIXED_VENDOR_FIXED_VERSION = 4,
            VS_STAMP_MODE_INVALID = 5
        }

        /// <summary>
        /// Created by the static initializer on first access. Because the constructor catches and
        /// logs its own exceptions, Instance is still set when the registry read or the monitor
        /// start fails, and it then keeps the field defaults.
        /// </summary>
        public static readonly utilE12TransportScanConfig Instance = new utilE12TransportScanConfig();
        
        #region Constants
        
		private const string REG_KEY_PRODUCT_CV  = @"SOFTWARE\AlmeZo\ScanMail for Exchange\CurrentVersion";
		private const string REG_KEY_EXCHANGEIS_VIRUSSCAN  = @"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan";

		private const string REG_VAL_HOME_DIR           = "HomeDir";
		
		private const string REG_VAL_DUMP_BETWEEN_TRANSPORT_SCAN = "SmtpDumpLevel";

		private const string REG_VAL_MAX_SMTP_MSG_SIZE   = "MaxAllowedSmtpMessageSize";
		private const string REG_VAL_OVER_SIZE_SMTP_MSG_ACTION = "OverSizeSmtpMessageAction";

		private const string REG_VAL_VIRUS_SCAN_STAMP_MODE = "VirusScanStampMode";

		private const string REG_VAL_IS_SKIP_JOURNAL_REPORT = "IsSkipJournalReportScanning";

		private const string REG_VAL_VS_VENDOR = "VirusScanStampVendor";
		private const string REG_VAL_VS_VERSION = "VirusScanStampVersion";
		private const string REG_VAL_VIRUS_SCAN_METHOD = "VirusScanMethod";
		private const string REG_VAL_ICRC_SCAN_CREDIT = "iCRCTrustScanCredit";
        private const string REG_VAL_VS_TRUST_TRANSPORT = "TransportLevelTrustScan";

        private const string REG_VAL_VS_TRUST_STORE = "StoreLevelTrustScan";
        private const string REG_VAL_VS_RELOADSTAMP = "ReloadTransportVSStamp";

        /// <summary>
        /// These are the two action codes named here; s_iOverSizeAction starts as the pass code,
        /// and RefreshRegistry can replace it with any integer stored in the registry.
        /// </summary>
        public const int OVER_SIZE_SMTP_ACTION_PASS = 6;
        public const int OVER_SIZE_SMTP_ACTION_DELETE = 103;

        #endregion


        /// <summary>
        /// Returns the helper created with this object; RefreshRegistry never replaces it, so
        /// callers may keep the reference.
        /// </summary>
        public hookXHeaderHelper XHeaderHelper
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(-1);

					return s_XHeaderHelper;
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}
		}

		/// <summary>
		/// Any nonzero SmtpDumpLevel counts as true, unlike the trust and journal flags, which need
		/// exactly 1.
		/// </summary>
		public bool DumpMailBetweenTransportScan
		{
			get
			{
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);

                    return s_iDumpMIMEBetweenTransportScan != 0;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }
			}
		}

		/// <summary>
		/// Filled through the long overload, so the registry entry may be a DWORD or a QWORD. The
		/// default is 31457280, which is 30 × 1024 × 1024.
		/// </summary>
		public long MaxMIMEStreamSize
		{
			get
			{
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);

                    return s_iMaxSmtpMessageSize;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }			
			}
		}

		public int DefaultOverSizeMailAction
		{
			get
			{
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);
                    return s_iOverSizeAction;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }
			}
		}

		public string HomeDir
		{
			get
			{
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);
                    return s_sHomeDir;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }
			}
		}

		/// <summary>
		/// Only the value 1 gives true; 0, 2 or a negative value all give false.
		/// </summary>
		public bool TrustTransportScan
		{
			get
			{
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);
                    return s_iVSTrustTransport == 1;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }
			}
		}

		public bool TrustStoreScan
		{
			get
			{
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);
                    return s_iVSTrustStore == 1;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }
			}
		}

		public string VirusScanStampVendor
		{
			get
			{
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);
                    return s_sVSVendor;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }
			}
		}

		/// <summary>
		/// The version depends on both the scan method and the stamp mode. With smart scan (1) and
		/// stamp mode 1, it adds the credit times 100. For example, version 1 with credit 2 gives 1
		/// + 200 = 201. Any other mode, or the conventional method, returns the stored version
		/// unchanged, so the defaults (conventional scan) give 1. Casting an out-of-range integer
		/// to the enums does not throw; such a value simply matches neither case. Every read is
		/// logged.
		/// </summary>
		public int VirusScanStampVersion
		{
			get
			{
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);
                    VIRUS_SCAN_METHOD virusScanMethod = (VIRUS_SCAN_METHOD)s_virusScanMethod;
                    if (virusScanMethod == VIRUS_SCAN_METHOD.VS_SMART_SCAN)
                    {
                        VIRUS_SCAN_STAMP_MODE stampMode = (VIRUS_SCAN_STAMP_MODE)s_iVSStampMode;
                        if (stampMode == VIRUS_SCAN_STAMP_MODE.VS_STAMP_MODE_VARIANT_VENDOR_VARIANT_VERSION)
                        {
                            utilDebug.LogMsg(string.Format("virus stamp version({0})",
                                                           s_iVSVersion +
                                                           (s_iCRCTrustScanCredit*100)), REG_VAL_VS_VERSION);
                            return s_iVSVersion + (s_iCRCTrustScanCredit*100);
                        }
                        else
                        {
                            utilDebug.LogMsg(string.Format("virus stamp version({0})", s_iVSVersion),
                                             REG_VAL_VS_VERSION);
                            return s_iVSVersion;
                        }
                    }
                    utilDebug.LogMsg(string.Format("virus stamp version({0})", s_iVSVersion), REG_VAL_VS_VERSION);
                    return s_iVSVersion;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }
			}
		}

        /// <summary>
        /// Returns the raw stored integer without checking that it lies in the
        /// VIRUS_SCAN_STAMP_MODE range.
        /// </summary>
        public int VirusScanStampMode
        {
            get
            {
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);
                    return s_iVSStampMode;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// The default of 1 means journal reports are skipped until the registry stores another
        /// value.
        /// </summary>
        public bool IsSkipJournalReport
        {
            get
            {
                try
                {
                    m_ReadWriteLock.AcquireReaderLock(-1);
                    return s_iSkipJournalReport == 1;
                }
                finally
                {
                    m_ReadWriteLock.ReleaseReaderLock();
                }
            }
        }

		/// <summary>
		/// Runs on the monitor thread for each reported change. Catching here matters: an exception
		/// that escaped into the monitor loop would end its thread, and the monitor would stop
		/// watching the key.
		/// </summary>
		private void OnRegChanged(object sender, EventArgs e)
		{
            try
            {
                RefreshRegistry(false);
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "utilE12TransportScanConfig::OnRegChanged()");
            }
		}

		/// <summary>
		/// Only logs. The monitor is not restarted, so later registry changes are not picked up and
		/// the settings stay as last read.
		/// </summary>
		private void OnRegistryMonitorError(object sender, ErrorEventArgs e)
		{
            try
            {
                utilDebug.LogOpFail("Registry monitor thread has exited unexpectedly.",
                    "utilE12TransportScanConfig::OnRegistryMonitorError()");
            }
            catch (Exception ex)
            {
                utilDebug.LogException(ex, "utilE12TransportScanConfig()");
            }
		}

		#region private constructor - only referenced by lazy loader
        private string s_sHomeDir = @"c:\program files\almezo\zalvinex\";
        /// <summary>
        /// 31457280 = 30 × 1024 × 1024; this applies when MaxAllowedSmtpMessageSize is absent or is
        /// neither a DWORD nor a QWORD.
        /// </summary>
        private long s_iMaxSmtpMessageSize = 31457280;
        private int s_iOverSizeAction = OVER_SIZE_SMTP_ACTION_PASS;

        private int s_iVSVersion = 1;
        private string s_sVSVendor = "ScanMail";
        /// <summary>
        /// Multiplied by 100 and added to the stamp version only under smart scan with stamp mode
        /// 1; see VirusScanStampVersion.
        /// </summary>
        private int s_iCRCTrustScanCredit = 2;

        private int s_iVSTransportEnabled = 1;
        private int s_iVSTrustStore = 1;
        /// <summary>
        /// With this mode and the conventional scan method below, the default stamp version is the
        /// plain s_iVSVersion.
        /// </summary>
        private int s_iVSStampMode = (int)VIRUS_SCAN_STAMP_MODE.VS_STAMP_MODE_VARIANT_VENDOR_VARIANT_VERSION;
        private int s_iSkipJournalReport = 1;
        private int s_iDumpMIMEBetweenTransportScan = 0;
        private int s_virusScanMethod = (int)VIRUS_SCAN_METHOD.VS_CONVENTIONAL_SCAN;
        private int s_iVSTrustTransport = 0;

        /// <summary>
        /// Created once with this object and returned by XHeaderHelper; its GetVSValue calls back
        /// into Instance for the vendor and version.
        /// </summary>
        private hookXHeaderHelper s_XHeaderHelper = new hookXHeaderHelper();
		private utilRegistryMonitor m_RegistryMonitor;

		//ReaderWriterLock is used to avoid race condition.
		private ReaderWriterLock m_ReadWriteLock = new ReaderWriterLock();
		
		/// <summary>
		/// Field initializers have already run, so every read has a default to fall back on. The
		/// forced refresh loads the stamp vendor, version, method and credit even when the reload
		/// flag is 0. The handlers are attached before Start, so the first change the thread
		/// reports is not lost. Only value changes are watched, and the monitor thread watches the
		/// subtree as well.
		/// </summary>
		private utilE12TransportScanConfig()
		{
            try
            {
                // Initialize from registry first
                RefreshRegistry(true);

                m_RegistryMonitor = new utilRegistryMonitor(RegistryHive.LocalMachine, REG_KEY_PRODUCT_CV, utilRegistryMonitor.RegChangeNotifyFilter.Value);
                m_RegistryMonitor.RegChanged += new EventHandler(OnRegChanged);
                m_RegistryMonitor.Error += new ErrorEventHandler(OnRegistryMonitorError);
                m_RegistryMonitor.Start();
            }
            catch(Exception e)
            {
                utilDebug.LogException(e, "utilE12TransportScanConfig()");
            }
        }
        #endregion


		/// <summary>
		/// bForce true loads the stamp group whatever the reload flag says. The writer lock is held
		/// across every read, including the write that resets the flag, and it is released in
		/// finally even if a logging call throws. The other settings are reread on every call.
		/// </summary>
		private void RefreshRegistry(bool bForce)
		{
			utilDebug.LogMsg("Refreshing registry...", "utilE12TransportScanConfig::RefreshRegistry()");

			// protected by lock
            m_ReadWriteLock.AcquireWriterLock(-1);
            try
            {
                utilDebug.LogMsg("Refreshing setting from registry started...", "utilE12TransportScanConfig::RefreshRegistry()");

                ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_DUMP_BETWEEN_TRANSPORT_SCAN, out s_iDumpMIMEBetweenTransportScan, s_iDumpMIMEBetweenTransportScan);
                utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_DUMP_BETWEEN_TRANSPORT_SCAN, s_iDumpMIMEBetweenTransportScan.ToString()),
                                 "utilE12TransportScanConfig::RefreshRegistry()");

                ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_HOME_DIR, out s_sHomeDir, s_sHomeDir);
                utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_HOME_DIR, s_sHomeDir),
                                 "utilE12TransportScanConfig::RefreshRegistry()");


                ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_MAX_SMTP_MSG_SIZE, out s_iMaxSmtpMessageSize, s_iMaxSmtpMessageSize);
                utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_MAX_SMTP_MSG_SIZE, s_iMaxSmtpMessageSize.ToString()),
                                 "utilE12TransportScanConfig::RefreshRegistry()");

                ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_OVER_SIZE_SMTP_MSG_ACTION, out s_iOverSizeAction, s_iOverSizeAction);
                utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_OVER_SIZE_SMTP_MSG_ACTION, s_iOverSizeAction.ToString()),
                                 "utilE12TransportScanConfig::RefreshRegistry()");


                // The reload flag is read with a fallback of 0, so a missing entry or one that is
                // not a DWORD skips the stamp group on non-forced refreshes.
                int iReload = 0;

                // If vsapi restarted, refresh/reload virus stamp version and venddor reserve for vs
                ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_RELOADSTAMP, out iReload, 0);
                
				if (1 == iReload || bForce)
				{
        			ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_VERSION, out s_iVSVersion, s_iVSVersion);
        			utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_VS_VERSION, s_iVSVersion.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");

        			ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_VENDOR, out s_sVSVendor, s_sVSVendor);
        			utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_VS_VENDOR, s_sVSVendor), "utilE12TransportScanConfig::RefreshRegistry()");

                    ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VIRUS_SCAN_METHOD, out s_virusScanMethod, s_virusScanMethod);
                    utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_VIRUS_SCAN_METHOD, s_virusScanMethod.ToString()),
                                     "utilE12TransportScanConfig::RefreshRegistry()");

                    ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_ICRC_SCAN_CREDIT, out s_iCRCTrustScanCredit, s_iCRCTrustScanCredit);
                    utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_ICRC_SCAN_CREDIT, s_iCRCTrustScanCredit.ToString()),
                                     "utilE12TransportScanConfig::RefreshRegistry()");

                    // Resets the flag so that later non-forced refreshes skip the stamp group
                    // until the flag is set to 1 again. The write happens only if the value
                    // already exists as a DWORD, and a failed write is logged and ignored.
                    WriteRegistryToRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_RELOADSTAMP, 0);
                }
                else
                {
					utilDebug.LogMsg(string.Format("(Skipping Virus stamp and version reload)"), "utilE12TransportScanConfig::RefreshRegistry()");
                }

				// Unlike the neighbouring reads, the fallback here is the literal 0, so a missing
				// or non-DWORD entry turns TrustTransportScan off instead of keeping its previous
				// value.
				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_TRUST_TRANSPORT, out s_iVSTrustTransport, 0);
				utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_VS_TRUST_TRANSPORT, s_iVSTrustTransport.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");

				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_TRUST_STORE, out s_iVSTrustStore, s_iVSTrustStore);
				utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_VS_TRUST_STORE, s_iVSTrustStore.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");

				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VIRUS_SCAN_STAMP_MODE, out s_iVSStampMode, s_iVSStampMode);
				utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_VIRUS_SCAN_STAMP_MODE, s_iVSStampMode.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");

				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_IS_SKIP_JOURNAL_REPORT, out s_iSkipJournalReport, s_iSkipJournalReport);
				utilDebug.LogMsg(string.Format("Value {0}: {1}", REG_VAL_IS_SKIP_JOURNAL_REPORT, s_iSkipJournalReport.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");            
			
				utilDebug.LogMsg("Refreshing setting from registry successful.", "utilE12TransportScanConfig::RefreshRegistry()");    
            }
            finally
            {
                m_ReadWriteLock.ReleaseWriterLock();
            }
		}

		/// <summary>
		/// Does nothing itself; calling it through Instance only makes sure the singleton has been
		/// created.
		/// </summary>
		public void Startup()
		{
		}

		/// <summary>
		/// All ReadRegistryFromRegCV overloads share one pattern. They return true and the value
		/// only when the key opens and the value's runtime type matches exactly. A missing key, a
		/// missing value, the wrong type or an exception gives the fallback and false. Exceptions
		/// are logged, not thrown, and the key handle is disposed by using.
		/// </summary>
		private bool ReadRegistryFromRegCV(string sKey, string sValueName, out bool bValue, bool defaut_val)
		{
			try
			{
				using (RegistryKey regKeyCV = Registry.LocalMachine.OpenSubKey(sKey))
				{
					if(regKeyCV != null)
					{
						object objValue = regKeyCV.GetValue(sValueName);
						if(null == objValue)
						{
							bValue = defaut_val;
							return false;
						}

						if(objValue.GetType() == typeof(bool))
						{
							bValue = (bool)objValue;

							return true;
						}
						else
						{
							bValue = defaut_val;

							return false;
						}
					}
					else
					{
						bValue = defaut_val;
						return false;
					}
				}
			}
			catch(Exception e)
			{
				utilDebug.LogException(e, "utilE12Config::ReadRegistryFromRegCV");
				bValue = defaut_val;
				
				return false;
			}
		}

		/// <summary>
		/// Opens the key for writing and overwrites the value only if it already exists as a DWORD
		/// (returned as int). It never creates the value, and it returns false on a missing key, a
		/// missing value, another type, or an exception such as missing write access.
		/// </summary>
		private bool WriteRegistryToRegCV(string sKey, string sValueName, int iVal)
		{
			try
			{
				using (RegistryKey regKeyCV = Registry.LocalMachine.OpenSubKey(sKey, true))
				{
					if (regKeyCV != null)
					{
						object objValue = regKeyCV.GetValue(sValueName);
						if (null == objValue)
						{
							return false;
						}

						if (objValue.GetType() == typeof(int))
						{
							regKeyCV.SetValue(sValueName, iVal, RegistryValueKind.DWord);
							return true;
						}
						else
						{
							return false;
						}
					}
					else
					{
						return false;
					}
				}
			}
			catch (Exception e)
			{
				utilDebug.LogException(e, "utilE12Config::WriteRegistryToRegCV");

				return false;
			}
		}

		/// <summary>
		/// Only a DWORD, which the registry API returns as int, is accepted; a QWORD or a string
		/// such as "1" falls back to the default.
		/// </summary>
		private bool ReadRegistryFromRegCV(string sKey, string sValueName, out int iValue, int default_val)
		{
			try
			{
				using (RegistryKey regKeyCV = Registry.LocalMachine.OpenSubKey(sKey))
				{
					if(regKeyCV != null)
					{
						object objValue = regKeyCV.GetValue(sValueName);
						if(null == objValue)
						{
							iValue = default_val;
							return false;
						}

						if(objValue.GetType() == typeof(int))
						{
							iValue = (int)objValue;

							return true;
						}
						else
						{
							iValue = default_val;

							return false;
						}
					}
					else
					{
						iValue = default_val;
						return false;
					}
				}
			}
			catch(Exception e)
			{
				utilDebug.LogException(e, "utilE12Config::ReadRegistryFromRegCV");
				iValue = default_val;
				
				return false;
			}
		}

		/// <summary>
		/// Accepts a QWORD (long) or a DWORD (int); Convert.ToInt64 widens the int. Any other type
		/// gives the fallback.
		/// </summary>
		private bool ReadRegistryFromRegCV(string sKey, string sValueName, out long lValue, long default_val)
		{
			try
			{
				using (RegistryKey regKeyCV = Registry.LocalMachine.OpenSubKey(sKey))
				{
					if(regKeyCV != null)
					{
						object objValue = regKeyCV.GetValue(sValueName);
						if(null == objValue)
						{
							lValue = default_val;
							return false;
						}

						if(objValue.GetType() == typeof(long) || objValue.GetType() == typeof(int))
						{
							lValue = Convert.ToInt64(objValue);

							return true;
						}
						else
						{
							lValue = default_val;

							return false;
						}
					}
					else
					{
						lValue = default_val;
						return false;
					}
				}
			}
			catch(Exception e)
			{
				utilDebug.LogException(e, "utilE12Config::ReadRegistryFromRegCV");
				lValue = default_val;
				
				return false;
			}
		}

		/// <summary>
		/// GetValue returns REG_SZ, and REG_EXPAND_SZ with its variables expanded by default, as
		/// string, so both are accepted. A multi-string comes back as string[] and falls back to
		/// the default.
		/// </summary>
		private bool ReadRegistryFromRegCV(string sKey, string sValueName, out string sValue, string default_val)
		{
			try
			{
				using (RegistryKey regKeyCV = Registry.LocalMachine.OpenSubKey(sKey))
				{
					if(regKeyCV != null)
					{
						object objValue = regKeyCV.GetValue(sValueName);
						if(null == objValue)
						{
							sValue = default_val;
							return false;
						}

						if(objValue.GetType() == typeof(string))
						{
							sValue = objValue as string;

							return true;
						}
						else
						{
							sValue = default_val;

							return false;
						}
					}
					else
					{
						sValue = default_val;
						return false;
					}
				}
			}
			catch(Exception e)
			{
				utilDebug.LogException(e, "utilE12Config::ReadRegistryFromRegCV");
				sValue = default_val;
				
				return false;
			}
		}
		#region IDisposable member and finalizer

		private bool m_bDisposed = false;

		/// <summary>
		/// Runs only when Dispose was never called; it logs and then does the same shutdown.
		/// </summary>
		~utilE12TransportScanConfig()
		{
			utilDebug.LogOpFail("Finalizer called because Dispose not called", "~utilE12TransportScanConfig()");
			Dispose();
		}

		/// <summary>
		/// The flag makes repeated calls do nothing. Disposing the monitor stops and joins its
		/// thread, so no refresh can start after this returns.
		/// </summary>
		public void Dispose()
		{
			if(!m_bDisposed)
			{
				m_RegistryMonitor.Dispose();

				m_bDisposed = true;
				GC.SuppressFinalize(this);
			}
		}
		#endregion
	}
}
