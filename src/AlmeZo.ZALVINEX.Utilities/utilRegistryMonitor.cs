/*
 * Watches one registry key and its subtree on a background thread and raises RegChanged on that
 * thread each time the system reports a change. Start creates the thread, and Stop signals
 * m_evtExit and joins it. The thread opens the key, arms a one-shot asynchronous change
 * notification tied to an AutoResetEvent, and then waits on that event and the exit event. After
 * each change it raises RegChanged and arms the notification again. If the key cannot be opened,
 * it retries every 5 seconds, and an exception ends the thread and is reported through Error.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using system = System;

namespace AlmeZo.ZALVINEX.Utilities
{
	public class utilRegistryMonitor : IDisposable
	{
		[Flags]
		public enum RegChangeNotifyFilter : int
		{
			/// <summary>
			/// Notify the caller if a subkey is added or deleted.
			/// </summary>
			Key = 0x00000001,
			/// <summary>
			/// Notify the caller of changes to the attributes of the key,
			/// such as the security descriptor information.
			/// </summary>
			Attribute = 0x00000002,
			/// <summary>
			/// Notify the caller of changes to a value of the key. This can
			/// include adding or deleting a value, or changing an existing value.
			/// </summary>
			Value = 0x00000004,
			/// <summary>
			/// Notify the caller of changes to the security descriptor of the key.
			/// </summary>
			Security = 0x00000008,
		}
		
		#region Native stuff
		private const int KEY_QUERY_VALUE = 0x0001;
		/// <summary>
		/// This is the only access right ThreadLoop requests when it opens the key, and it is
		/// enough to register for change notification.
		/// </summary>
		private const int KEY_NOTIFY = 0x0010;
		private const int STANDARD_RIGHTS_READ = 0x00020000;
		
		/// <summary>
		/// These are the Windows predefined hive handles; unchecked lets values above int.MaxValue
		/// be built as negative ints for IntPtr.
		/// </summary>
		private static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
		private static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
		private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
		private static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
		private static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
		private static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
		private static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern int RegOpenKeyEx(
			IntPtr hKey,
			string subKey,
			uint options,
			int samDesired,
			out IntPtr phkResult);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern int RegNotifyChangeKeyValue(
			IntPtr hKey,
			bool bWatchSubtree,
			RegChangeNotifyFilter dwNotifyFilter,
			IntPtr hEvent,
			bool fAsynchronous);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern int RegCloseKey(
			IntPtr hKey);
		#endregion
		
		private bool m_bIsDisposed = false;
		IntPtr m_registryHive;
		string m_sSubKey;
		RegChangeNotifyFilter m_Filter;
		/// <summary>
		/// Shared by Stop, which sets it, and the monitor thread, which waits on it. It is
		/// manual-reset, so it stays signalled until Start resets it.
		/// </summary>
		private ManualResetEvent m_evtExit = new ManualResetEvent(false);
		
		/// <summary>
		/// Also serves as the running flag behind IsMonitoring; the thread sets it to null as it
		/// ends.
		/// </summary>
		private Thread m_thread; 

		/// <summary>
		/// Throws if the object is disposed, and only logs if a thread is already running. The exit
		/// event is reset first, so a signal left by an earlier Stop does not end the new thread at
		/// once.
		/// </summary>
		public void Start()
		{
			utilDebug.LogFuncCallIn(@"utilRegistryMonitor::Start", @"utilRegistryMonitor::Start");

			if (m_bIsDisposed)
			{
				throw new ObjectDisposedException(null, @"This instance is already disposed");
			}
			if (!IsMonitoring)
			{
				m_evtExit.Reset();
				if (null != m_thread)
				{
					utilDebug.LogOpFail(@"Warning, m_Thread is not null.", @"utilRegistryMonir::Start");
				}
				m_thread = new Thread(new ThreadStart(MonitorThread));
				m_thread.Start();
			}else
			{
				utilDebug.LogOpFail(@"Registry monitor thread already started!", @"utilRegistryMonir::Start");
			}

			utilDebug.LogFuncCallOut(@"utilRegistryMonitor::Start", @"utilRegistryMonitor::Start");
		}
		
		/// <summary>
		/// Blocks until the thread has left ThreadLoop and closed its handles. It must not be
		/// called from a RegChanged or Error handler, because those run on the monitor thread and
		/// Join would then wait on itself.
		/// </summary>
		public void Stop()
		{
			utilDebug.LogFuncCallIn(@"utilRegistryMonitor::Stop", @"utilRegistryMonitor::Stop");

			if (m_bIsDisposed)
			{
				throw new ObjectDisposedException(null, @"This instance is already disposed");
			}
			// The watch thread clears m_thread as it ends, so it is read once.
			Thread thread = m_thread;
			if (null != thread)
			{
				m_evtExit.Set();
				thread.Join();
				m_thread = null;
			}

			utilDebug.LogFuncCallOut(@"utilRegistryMonitor::Stop", @"utilRegistryMonitor::Stop");
		}

		public bool IsMonitoring
		{
			get
			{
				return m_thread != null;
			}
		}

		public event EventHandler RegChanged;
		/// <summary>
		/// Copying the delegate to a local stops an unsubscribe between the null check and the call
		/// from causing a null call. The event args are always null, so handlers must not use them.
		/// </summary>
		protected void OnRegChanged()
		{
			EventHandler handler = RegChanged;
			if (handler != null)
			{
				handler(this, null);
			}
		}

		public event ErrorEventHandler Error;
		protected void OnError(Exception e)
		{
			ErrorEventHandler handler = Error;
			if (handler != null)
			{
				handler(this, new ErrorEventArgs(e));
			}
		}

		/// <summary>
		/// Maps the hive at once, so an unsupported hive throws here. The key itself is opened only
		/// on the monitor thread, and a missing key does not fail construction.
		/// </summary>
		public utilRegistryMonitor(Microsoft.Win32.RegistryHive registryHive, string subKey, RegChangeNotifyFilter filter)
		{
			InitRegistryKey(registryHive);
			m_Filter = filter;
			m_sSubKey = subKey;
		}

		private void InitRegistryKey(Microsoft.Win32.RegistryHive hive)
		{
			switch(hive)
			{
				case Microsoft.Win32.RegistryHive.ClassesRoot: m_registryHive = HKEY_CLASSES_ROOT; break;
				case Microsoft.Win32.RegistryHive.CurrentConfig: m_registryHive = HKEY_CURRENT_CONFIG; break;
				case Microsoft.Win32.RegistryHive.CurrentUser: m_registryHive = HKEY_CURRENT_USER; break;
				case Microsoft.Win32.RegistryHive.DynData: m_registryHive = HKEY_DYN_DATA; break;
				case Microsoft.Win32.RegistryHive.LocalMachine: m_registryHive = HKEY_LOCAL_MACHINE; break;
				case Microsoft.Win32.RegistryHive.PerformanceData: m_registryHive = HKEY_PERFORMANCE_DATA; break;
				case Microsoft.Win32.RegistryHive.Users: m_registryHive = HKEY_USERS; break;
				default:
				{
					throw new InvalidEnumArgumentException(@"hive", (int)hive, typeof(Microsoft.Win32.RegistryHive));
				}
			}
		}

		~utilRegistryMonitor()
		{
			utilDebug.LogOpFail(@"Finalizer of utilRegistryMonitor called because Dispose not called", @"~utilRegistryMonitor()");
			Dispose();
		}

		/// <summary>
		/// Stop runs before the exit event is closed, because the thread may still be waiting on
		/// it. A second call only logs.
		/// </summary>
		public void Dispose()
		{
			if (!m_bIsDisposed)
			{
				Stop();
				m_evtExit.Close();
				m_bIsDisposed = true;
				GC.SuppressFinalize(this);
			}else
			{
				utilDebug.LogOpFail(@"utilRegistryMonitor has already been destructed.", @"utilRegistryMonitor::Dispose()");
			}
		}

		/// <summary>
		/// Any exception from ThreadLoop, including one thrown by a RegChanged handler, is logged
		/// and passed to Error handlers. Clearing m_thread afterwards makes IsMonitoring false, so
		/// Start can create a new thread.
		/// </summary>
		private void MonitorThread()
		{
			utilDebug.LogFuncCallIn(@"Registry monitor thread starts", @"utilRegistryMonir::MonitorThread");
			try
			{
				ThreadLoop();
			}catch(Exception ex)
			{
				utilDebug.LogException(ex, @"utilRegistryMonir::MonitorThread");
				OnError(ex);
			}
			m_thread = null;
			utilDebug.LogFuncCallOut(@"Registry monitor thread ends", @"utilRegistryMonir::MonitorThread");
		}

		private void ThreadLoop()
		{
			IntPtr registryKey = IntPtr.Zero;
			AutoResetEvent changeEvent = new AutoResetEvent(false);
			try
			{
				const int TIMEOUT = 5000;

				WaitHandle[] waitHandles = new WaitHandle[]{changeEvent,m_evtExit};
				bool loop = true;

				while(loop)
				{
					// On a retry, the handle from the previous pass is closed before reopening, so
					// handles do not pile up.
					if(IntPtr.Zero != registryKey)
					{
						utilDebug.LogMsg(@"Close previous key.", @"utilRegistryMonir::ThreadLoop");
						RegCloseKey(registryKey);
						registryKey = IntPtr.Zero;
					}
					utilDebug.LogMsg(@"Trying opening key: " + m_sSubKey, @"utilRegistryMonir::ThreadLoop");
					// A nonzero return is the Win32 error code itself, which is what the log
					// records.
					int ret = RegOpenKeyEx(m_registryHive, m_sSubKey, 0, KEY_NOTIFY, out registryKey);
					if(0 != ret)
					{
                        utilDebug.LogOpFail(@"cannot open registry, lasterror: " + ret, @"utilRegistryMonitor::ThreadLoop()");
						// Waiting on the exit event instead of sleeping lets Stop end the thread
						// during the 5-second retry delay.
						if(m_evtExit.WaitOne(TIMEOUT, false))
						{
							return ;
						}else
						{
							continue;
						}
					}
					utilDebug.LogMsg(@"Registry key open success.", @"utilRegistryMonir::ThreadLoop");
					// The subtree is watched and the call is asynchronous: it returns at once, and
					// changeEvent is signalled on the next matching change. Each registration
					// signals only once.
					ret = RegNotifyChangeKeyValue(registryKey, true, m_Filter, changeEvent.Handle, true);
					if(0 != ret)
					{
                        utilDebug.LogOpFail(@"RegNotifyChangeKeyValue error, lasterr:" + ret, @"utilRegistryMonitor::ThreadLoop()");
						// Retries at once by reopening the key, without the 5-second wait used
						// when opening fails.
						continue;
					}
					bool eventLoop = true;
					while(eventLoop)
					{
						// The index follows the order of waitHandles: 0 is a change and 1 is exit.
						// If both are signalled, WaitAny reports the lower index, so a pending
						// change is handled before exit.
						int waitRet = WaitHandle.WaitAny(waitHandles);
						if(0 == waitRet)
						{
							utilDebug.LogMsg(@"Registry changes.", @"utilRegistryMonir::ThreadLoop");
							OnRegChanged();
							// Arms the notification again after the handlers return, because the
							// previous registration has already fired.
							ret = RegNotifyChangeKeyValue(registryKey, true, m_Filter, changeEvent.Handle, true);
							if(0 != ret)
							{
                                utilDebug.LogOpFail(@"RegNotifyChangeKeyValue error, lasterr:" + ret, @"utilRegistryMonitor::ThreadLoop()");
								// Leaving only the inner loop makes the outer loop close the
								// handle and reopen the key.
								eventLoop = false;
							}
						}else if(1 == waitRet)
						{
							utilDebug.LogMsg(@"Exit event signaled.", @"utilRegistryMonir::ThreadLoop");
							eventLoop = false;
							loop = false;
						}
					}
				}
			}finally
			{
				// Runs on every way out, including exceptions, so the key handle and the change
				// event are always released.
				if(registryKey != IntPtr.Zero)
				{
					RegCloseKey(registryKey);
				}
				changeEvent.Close();
			}
		}
	}
}
