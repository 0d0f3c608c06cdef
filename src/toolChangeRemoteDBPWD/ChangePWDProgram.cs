/*
 * Reads switches with Utility.CommandLine.Parse, takes a folder from -p and a password from -c,
 * and writes the password, passed through the native EncryptFips routine, to dbcfg_SQLPassword.txt
 * in that folder. An unknown switch, a missing one or any exception prints the STR_USAGE text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;

namespace toolChangeRemoteDBPWD
{
	class ChangePWDProgram
	{
		[DllImport(".\\utilFips.dll")]
		static extern int DecryptFips([MarshalAs(UnmanagedType.LPStr)] StringBuilder lpStr, uint size, bool b);

		[DllImport(".\\utilFips.dll")]
		static extern int EncryptFips([MarshalAs(UnmanagedType.LPStr)] StringBuilder lpStr, uint size, bool b);

		
		/// <summary>
		/// Used both as the StringBuilder capacity and as the size given to the native routine.
		/// </summary>
		const uint iMAX_ENCRYPT_BUFFER = 4096;
		private static string Decrypt(string strContent)
		{
			// translate string content to ascii string
			Encoding eUtf8 = Encoding.UTF8;
            ASCIIEncoding eAscii = new ASCIIEncoding();
			string strAsciiContent = new string(eAscii.GetChars(eUtf8.GetBytes(strContent)));
 
			StringBuilder sbContent = new StringBuilder(strAsciiContent, (int) iMAX_ENCRYPT_BUFFER);
			DecryptFips(sbContent, iMAX_ENCRYPT_BUFFER, true);
			return (sbContent.ToString());
		}


		private static string Encrypt(string strContent)
		{
			Encoding eUtf8 = Encoding.UTF8;
            ASCIIEncoding eAscii = new ASCIIEncoding();
			// The password goes to the native buffer as it is, so a non-ASCII character is kept.
			StringBuilder sbContent = new StringBuilder(strContent, (int) iMAX_ENCRYPT_BUFFER);
			EncryptFips(sbContent, iMAX_ENCRYPT_BUFFER, true);

			// Each character above 127 becomes '?' in the ASCII bytes, which are then read back as
			// UTF-8.
			return (eUtf8.GetString(eAscii.GetBytes(sbContent.ToString())));
		}
		static void Main(string[] args)

        {

			System.Resources.ResourceManager rm = new System.Resources.ResourceManager("toolChangeRemoteDBPWD.L10NString", typeof(toolChangeRemoteDBPWD.ChangePWDProgram).Assembly);
			string strUsageMessage = rm.GetString("STR_USAGE");

			string strPath = "";
			string strPwd = "";
			bool pFound = false;
			bool cFound = false;
			try
			{
				// A repeated switch keeps its last value.
				Utility.CommandArgs pParm = Utility.CommandLine.Parse(args);
				// A switch with no value is stored as "true", or as null at the end of the
				// arguments, and strPath or strPwd takes that value.
				foreach (KeyValuePair<string, string> pArg in pParm.ArgPairs)
				{			
					if (pArg.Key == "p")
					{
						strPath = pArg.Value;
						pFound = true;
					}
					else if (pArg.Key == "c")
					{
						strPwd = pArg.Value;
						cFound = true;
					}
					else
					{
						// Keys are matched case-sensitively, so -P lands here; the loop still goes
						// on to the remaining pairs.
						Console.WriteLine(strUsageMessage);
					}

				}
				if (pFound && cFound)
				{
					// Example: -p=C:\cfg gives C:\cfg\dbcfg_SQLPassword.txt, and StreamWriter
					// overwrites an existing file.
					string strFinalPath = strPath + "\\dbcfg_SQLPassword.txt";
					StreamWriter pw= new StreamWriter(strFinalPath);
					pw.Write(Encrypt(strPwd));
					pw.Close();
				}
				else
				{
					Console.WriteLine(strUsageMessage);
				}

			}
			catch
			{
				Console.WriteLine(strUsageMessage);
			}
            
        }
     }
}
