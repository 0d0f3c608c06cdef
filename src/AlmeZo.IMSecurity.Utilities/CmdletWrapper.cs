/*
 * Shares one PowerShell runspace, with the "Lync" module imported, across every instance through
 * static fields and a reference count. Init creates and opens the runspace on the first successful
 * call and only increments the count on later calls. Uninit decrements the count and tears the
 * runspace down when it reaches zero. Invoke and GetAllObjectsName run command text on the shared
 * invoker under the same lock, so a successful Init must come before them.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using AlmeZo.Diagnostics;

namespace AlmeZo.IMSecurity.Utilities
{
    #region CmdletWrapper 接口以及实现类
    [Guid("C2A620D6-DCF7-4258-B658-C6BC1B81E514")]
    public interface ICmdletWrapper
    {
        // 初始化
        bool Init();

        // 反初始化
        void Uninit();
    }

    [Guid("73E9AE40-1894-4b7f-BF5A-A69D65EDC936")]
    public class CmdletWrapper : ICmdletWrapper
    {
        #region Private Member
        /// <summary>
        /// Number of outstanding successful Init calls; zero means no open runspace.
        /// </summary>
        static private Int32 m_iInitSuccessful = 0;

        /// <summary>
        /// One lock serialises Init, Uninit and Invoke, so the count and the runspace change
        /// together and no command runs during teardown.
        /// </summary>
        static private object m_lockInitialize = new object();

        static private InitialSessionState m_iss;
        static private Runspace m_runspace;
        static private RunspaceInvoke m_runspaceInvoke;
        static private string[] psModule = { "Lync" };

        #endregion

        #region ICmdletWrapper Implementation
        public bool Init()
        {
            lock (m_lockInitialize)
            {
                // Example: the first call builds the runspace and sets the count to 1, and a
                // second call makes it 2. After a failure the count stays 0, so the next call
                // tries again.
                if (m_iInitSuccessful <= 0)
                {
                    try
                    {
                        m_iss = InitialSessionState.CreateDefault();
                        m_iss.ImportPSModule(psModule);

                        m_runspace = RunspaceFactory.CreateRunspace(m_iss);
                        //  创建runspace
                        m_runspace.Open();  //  打开这个runspace

                        m_runspaceInvoke = new RunspaceInvoke(m_runspace);

                        m_iInitSuccessful = 1;
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "CmdletWrapper::Init()");
                        // Disposes a partly built runspace so that a retry starts from a new one.
                        if (m_runspace != null)
                        {
                            m_runspace.Dispose();
                            m_runspace = null;
                        }
                    }
                }
                else
                {
                    ++m_iInitSuccessful;
                }
            }

            return m_iInitSuccessful > 0;
        }

        public void Uninit()
        {
            lock (m_lockInitialize)
            {
                --m_iInitSuccessful;
                // Example: after two Inits, the first Uninit goes from 2 to 1 and keeps the
                // runspace; the second goes to 0 and disposes the invoker and closes the runspace.
                if (m_iInitSuccessful <= 0)
                {
                    try
                    {
                        m_runspaceInvoke.Dispose();

                        m_runspace.Close();     //  关闭runspace

                        m_iInitSuccessful = 0;
                    }
                    catch (Exception e)
                    {
                        utilDebug.LogException(e, "CmdletWrapper::Uninit()");
                    }
                }
            }
        }
        #endregion

        #region
        public static ICollection<PSObject> Invoke(string strCmdlet)
        {
            lock (m_lockInitialize)
            {
                // The lock is held for the whole command, so concurrent callers run one at a time.
                return m_runspaceInvoke.Invoke(strCmdlet);
            }
        }
        #endregion

        #region
        /// <summary>
        /// Joins the named property's value from each returned object, with ";" after each value;
        /// objects without that property are skipped. Example: two objects with values "a" and "b"
        /// give "a;b;". On an exception it logs and returns what was built so far.
        /// </summary>
        public static string GetAllObjectsName(string strCmdlet, string strName)
        {
            string allProperty = "";
            try
            {
                ICollection<PSObject> ao = Invoke(strCmdlet);

                foreach (PSObject psPropertyInfo in ao)
                {
                    PSPropertyInfo PSPropertyInfo = psPropertyInfo.Properties[strName];
                    if (PSPropertyInfo != null)
                    {
                        allProperty += PSPropertyInfo.Value;
                        allProperty += ";";
                    }
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "CmdletWrapper::GetAllObjectsName()");
            }
            return allProperty;
        }
        #endregion
    }
    
	#endregion

}
