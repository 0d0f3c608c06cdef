/*
 * Builds the value of the virus-scan stamp header and hands out the fixed header names. GetVSValue
 * reads the stamp vendor and version from the shared utilE12TransportScanConfig singleton on every
 * call, so a registry reload changes later stamps without a new helper. It then appends the result
 * code and the info text, with ";" after each of the four fields.
 */
using System.Text;

namespace AlmeZo.ZALVINEX.Utilities
{
	public class hookXHeaderHelper
	{
		public enum VIRSCAN_RESULT
		{
			VIRSCAN_NO_VIRUS = 0,
			VIRSCAN_VIRUS_PRESENT,
			VIRSCAN_VIRUS_CLEANED,
			VIRSCAN_DELETE_MESSAGE
		}
	
		public const string m_sHeader = "X-MS-Exchange-Organization-AVStamp-Mailbox";
		public const string m_sTrustScanHeader = "X-TM-SNTS-SMTP";
		
		public const string m_sDefaultInfo = "This mail has been scanned by AlmeZo ScanMail for Microsoft Exchange";

		public const string m_sVAAnalyzedHeader4File = "X-TM-ZALVINEX-DTAS-HEADER-UUID";
		public const string m_sVAAnalyzedHeader4URL  = "X-TM-ZALVINEX-DTAS-HEADER-WTP-UUID";
		/// <summary>
		/// GetStampSeparator returns this same array object, so a caller that changes its element
		/// also changes what GetVSValue appends.
		/// </summary>
		private string[] m_sStampSeparator = {";"};

		public hookXHeaderHelper()
		{
		}

		public string GetVSValue(int iResult)
		{
			return GetVSValue(iResult, m_sDefaultInfo);
		}

		/// <summary>
		/// Example: with vendor "ScanMail", version 201, iResult 1 and sInfo "x", the result is
		/// "ScanMail;201;1;x;". The trailing separator is always present, and a null sInfo leaves
		/// that field empty.
		/// </summary>
		public string GetVSValue(int iResult, string sInfo)
		{
			StringBuilder stampValueBuilder = new StringBuilder(256);

			stampValueBuilder.Append(utilE12TransportScanConfig.Instance.VirusScanStampVendor);
			stampValueBuilder.Append(m_sStampSeparator[0]);

			stampValueBuilder.Append(utilE12TransportScanConfig.Instance.VirusScanStampVersion);
			stampValueBuilder.Append(m_sStampSeparator[0]);

			stampValueBuilder.Append(iResult);
			stampValueBuilder.Append(m_sStampSeparator[0]);

			stampValueBuilder.Append(sInfo);
			stampValueBuilder.Append(m_sStampSeparator[0]);

			return stampValueBuilder.ToString();
		}

		public string[] GetStampSeparator()
		{
			return m_sStampSeparator;
		}

		public string GetVSHeader()
		{
			return m_sHeader;
		}

		public string GetTrustScanHeader()
		{
			return m_sTrustScanHeader;
		}

		public string GetVAAnalyzedHeader(bool bFile)
		{
			if(bFile)
				return m_sVAAnalyzedHeader4File;
			else
				return m_sVAAnalyzedHeader4URL;
		}
	}
}
