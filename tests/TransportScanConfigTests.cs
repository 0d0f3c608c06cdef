using System;
using System.Runtime.CompilerServices;
using System.Threading;
using AlmeZo.ZALVINEX.Utilities;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// utilE12TransportScanConfig is one instance a process, read at first use, so one test walks
    /// through its whole life: the values set before first use, then changes while it runs.
    /// </summary>
    public class TransportScanConfigTests
    {
        const string KeyPath = @"SOFTWARE\AlmeZo\ScanMail for Exchange\CurrentVersion";

        static void Set(string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value, kind);
                key.Flush();
            }
        }

        static int Get(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
                return (int)key.GetValue(name);
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void SettingsDefaultsStampRuleAndLiveReload()
        {
            TestEnvironment.Init();
            Set("HomeDir", "/opt/zalvinex/", RegistryValueKind.String);
            Set("MaxAllowedSmtpMessageSize", 1234L, RegistryValueKind.QWord);
            Set("OverSizeSmtpMessageAction", "103", RegistryValueKind.String); // wrong type: default
            Set("SmtpDumpLevel", 2, RegistryValueKind.DWord);
            Set("TransportLevelTrustScan", 2, RegistryValueKind.DWord);
            Set("VirusScanStampVendor", "Vendor", RegistryValueKind.String);
            Set("VirusScanStampVersion", 7, RegistryValueKind.DWord);
            Set("VirusScanMethod", 1, RegistryValueKind.DWord);
            Set("iCRCTrustScanCredit", 3, RegistryValueKind.DWord);
            Set("ReloadTransportVSStamp", 0, RegistryValueKind.DWord);
            CheckWhileRunning();
        }

        // Mono may run the settings' type initializer when it compiles a method that names it,
        // so the values above are written before this method is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void CheckWhileRunning()
        {
            var config = utilE12TransportScanConfig.Instance;
            Assert.Equal("/opt/zalvinex/", config.HomeDir);
            Assert.Equal(1234L, config.MaxMIMEStreamSize);
            Assert.Equal(utilE12TransportScanConfig.OVER_SIZE_SMTP_ACTION_PASS, config.DefaultOverSizeMailAction);
            Assert.True(config.DumpMailBetweenTransportScan);
            Assert.False(config.TrustTransportScan);
            Assert.True(config.TrustStoreScan);
            Assert.True(config.IsSkipJournalReport);
            Assert.Equal(1, config.VirusScanStampMode);
            Assert.Equal("Vendor", config.VirusScanStampVendor);
            // Smart scan with stamp mode 1 adds the credit in hundreds.
            Assert.Equal(307, config.VirusScanStampVersion);

            var helper = config.XHeaderHelper;
            Assert.Equal("Vendor;307;0;" + hookXHeaderHelper.m_sDefaultInfo + ";", helper.GetVSValue(0));
            Assert.Equal("Vendor;307;2;info;", helper.GetVSValue((int)hookXHeaderHelper.VIRSCAN_RESULT.VIRSCAN_VIRUS_CLEANED, "info"));
            Assert.Equal("X-MS-Exchange-Organization-AVStamp-Mailbox", helper.GetVSHeader());
            Assert.Equal("X-TM-SNTS-SMTP", helper.GetTrustScanHeader());
            Assert.Equal("X-TM-ZALVINEX-DTAS-HEADER-UUID", helper.GetVAAnalyzedHeader(true));
            Assert.Equal("X-TM-ZALVINEX-DTAS-HEADER-WTP-UUID", helper.GetVAAnalyzedHeader(false));
            Assert.Equal(new[] { ";" }, helper.GetStampSeparator());

            // Another stamp mode: the stored version as it is.
            Set("VirusScanStampMode", 2, RegistryValueKind.DWord);
            WaitFor(() => config.VirusScanStampMode == 2);
            Assert.Equal(7, config.VirusScanStampVersion);

            // A stamp value changed without the reload flag is not picked up ...
            Set("VirusScanStampVersion", 9, RegistryValueKind.DWord);
            Set("TransportLevelTrustScan", 1, RegistryValueKind.DWord);
            WaitFor(() => config.TrustTransportScan);
            Assert.Equal(7, config.VirusScanStampVersion);

            // ... until the flag is 1, which is then reset to 0.
            Set("ReloadTransportVSStamp", 1, RegistryValueKind.DWord);
            WaitFor(() => config.VirusScanStampVersion == 9);
            WaitFor(() => Get("ReloadTransportVSStamp") == 0);

            // A deleted transport trust value falls back to off.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, true))
            {
                key.DeleteValue("TransportLevelTrustScan");
                key.Flush();
            }
            WaitFor(() => !config.TrustTransportScan);
        }
    }
}
