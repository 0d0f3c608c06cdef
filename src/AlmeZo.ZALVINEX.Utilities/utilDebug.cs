/*
 * Sends categorized debug log text to the native DebugLogEx routine in utilDebug.dll. Each public
 * LogXxx method picks a category code and hands its text to the private Write method, which makes
 * the native call. Exceptions are first flattened into one string made of the message and the
 * stack trace.
 */
#region System Namespace Inclusions
using System;
#endregion

#region Namespace Inclusions
using AlmeZo.ZALVINEX.Utilities;
#endregion

namespace AlmeZo.ZALVINEX.Utilities
{
public class utilDebug 
{
	/// <summary>
	/// These are the category codes passed to the native logger as iCategory, one per kind of
	/// public Log method.
	/// </summary>
	private const int  MSG 				 = 0x0102;		//like printf, verbose
	private const int  FUNC_CALL_IN	 	 = 0x0110;		//code execution flow	
	private const int  FUNC_CALL_OUT   	 = 0x0111;	
	private const int  EXCEPTION		 = 0x1001;		//exceptional process flow
	private const int  OP_FAIL		 	 = 0x1003;

//import function from utilDebug.dll
	[System.Runtime.InteropServices.DllImport("utilDebug.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode), System.Security.SuppressUnmanagedCodeSecurity]
	extern static private void DebugLogEx(int iCategory, string szFilename, int iLine, string szFormat, string sLog);

	[System.Runtime.InteropServices.DllImport("utilDebug.dll" , CharSet=System.Runtime.InteropServices.CharSet.Unicode), System.Security.SuppressUnmanagedCodeSecurity]
	extern static private bool IsDebugEnabled();

	static public void LogMsg(String sLog, String sLoc)           {Write( MSG, sLog, sLoc );}
	static public void LogFuncCallIn(String sLog, String sLoc)    {Write( FUNC_CALL_IN, sLog, sLoc );}
	static public void LogFuncCallOut(String sLog, String sLoc)   {Write( FUNC_CALL_OUT, sLog, sLoc );}
	static public void LogOpFail(String sLog, String sLoc)      {Write( OP_FAIL, sLog, sLoc );}
	/// <summary>
	/// Overloads without a location pass an empty string as sLoc.
	/// </summary>
	static public void LogMsg(String sLog)                        {Write( MSG, sLog, "" );}
	static public void LogFuncCallIn(String sLog)                 {Write( FUNC_CALL_IN, sLog, "" );}
	static public void LogFuncCallOut(String sLog)                {Write( FUNC_CALL_OUT, sLog, "" );}
	static public void LogOpFail(String sLog)                     {Write( OP_FAIL, sLog, "" );}
	static public void LogException(Exception ex)                 {LogException( ex, "" );}

	static public void LogException(Exception ex, String sLoc)
	{
		// A null ex throws NullReferenceException here, before anything is logged; the exception
		// is only recorded, never rethrown.
		String sLog = String.Format("Exception caught and ignored: {0}, StackTrace: {1}",ex.Message,ex.StackTrace);
		Write( EXCEPTION, sLog, sLoc );
	}
	/// <summary>
	/// Passes the native IsDebugEnabled result straight through; the Log methods write whatever it
	/// returns.
	/// </summary>
	static public bool DebugEabled()
	{
		return IsDebugEnabled();
	}

	static private void Write(int iCategory, String sLog, String sLoc)
	{
		// The location string fills the filename slot, the line is always 0, and the message is
		// the single argument of a fixed "%s" format.
		DebugLogEx( iCategory, sLoc, 0, "%s", sLog );
	}
}//end of class
}//end of namespace
