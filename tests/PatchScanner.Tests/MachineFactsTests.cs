using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using PatchScanner.Helper;
using Xunit;
using static PatchScanner.Tests.Machine;

namespace PatchScanner.Tests
{
    /// <summary>
    /// Rules and helpers that read WMI, systeminfo, query user and the licensing API, on the
    /// machine that Machine describes to the stand-ins.
    /// </summary>
    public class MachineFactsTests
    {
        [Fact]
        public void RulesThatReadWmi()
        {
            const string ts = @"Namespace=""ROOT\CIMV2\TerminalServices"" WqlQuery=""SELECT TerminalServerMode FROM Win32_TerminalServiceSetting WHERE TerminalServerMode = 1""";
            Assert.Equal(new[] { true, false, true, true, false, true, false, true, false, true, true, false },
                RuleResults(@"<bar:WindowsVersion Comparison=""EqualTo"" MajorVersion=""10"" MinorVersion=""0"" BuildNumber=""17763"" ProductType=""3"" ServicePackMajor=""0"" />",
                            @"<bar:WindowsVersion Comparison=""EqualTo"" MajorVersion=""10"" MinorVersion=""0"" BuildNumber=""17763"" ProductType=""1"" />",
                            @"<bar:WindowsVersion Comparison=""GreaterThanOrEqualTo"" MajorVersion=""10"" MinorVersion=""0"" BuildNumber=""17000"" />",
                            @"<bar:Processor Architecture=""9"" Level=""6"" Revision=""2570"" />",
                            @"<bar:Processor Level=""15"" />",
                            @"<bar:WmiQuery WqlQuery=""SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = true AND AdapterType = 'Ethernet 802.3'"" />",
                            @"<bar:WmiQuery WqlQuery=""SELECT * FROM Win32_Processor WHERE Level = 15"" />",
                            "<bar:WmiQuery " + ts + " />",
                            @"<bar:WmiQuery Namespace=""root\cimv2"" WqlQuery=""SELECT * FROM Win32_TerminalServiceSetting"" />",
                            @"<DeviceAttribute Name=""OSSkuId"" Type=""String"" Comparison=""EqualTo"" Value=""7"" />",
                            @"<DeviceAttribute Name=""IsRemoteDesktopSessionHost"" Type=""String"" Comparison=""EqualTo"" Value=""1"" />",
                            @"<DeviceAttribute Name=""OSVersion"" Type=""Version"" Comparison=""GreaterThan"" Value=""10.0.17763.100"" />"));
        }

        [Fact]
        public void OrderedWindowsVersionRulesKeepTheSystemMinor()
        {
            const string nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            Reg(nt, "CurrentMinorVersionNumber", 3, RegistryValueKind.DWord);
            try
            {
                Assert.Equal(new[] { true, false },
                    RuleResults(@"<bar:WindowsVersion Comparison=""GreaterThan"" MajorVersion=""10"" MinorVersion=""0"" />",
                                @"<bar:WindowsVersion Comparison=""LessThanOrEqualTo"" MajorVersion=""10"" MinorVersion=""0"" />"));
            }
            finally
            {
                Reg(nt, "CurrentMinorVersionNumber", 0, RegistryValueKind.DWord);
            }
        }

        [Fact]
        public void HotfixKnownOnlyToWmiCountsAsInstalled()
        {
            string id = NewId();
            var folder = Folder(new[] { id + ",Security Updates,1700000000000" },
                                new[] { id, Definition(id, kb: "8000001", isInstalled: "<lar:False />", isInstallable: "<lar:True />") });

            Assert.Equal("INSTALLED", Statuses(Scan(folder))[id]);
        }

        [Fact]
        public void WindowsLanguageIsTheSystemLocale()
        {
            Assert.Equal(new[] { true, false },
                RuleResults(@"<bar:WindowsLanguage Language=""de-de"" />", @"<bar:WindowsLanguage Language=""en-us"" />"));
        }

        [Fact]
        public void LicenseDwordReadsThePolicyThroughTheLicensingApi()
        {
            // ProductPolicy: a 20-byte header, then a record of a 16-byte head, the UTF-16 name and a DWORD.
            byte[] name = Encoding.Unicode.GetBytes("Example-Policy");
            var policy = new MemoryStream();
            var w = new BinaryWriter(policy);
            w.Write(new byte[20]);
            w.Write((ushort)(16 + name.Length + 4)); w.Write((ushort)name.Length); w.Write((ushort)4); w.Write((ushort)4);
            w.Write(0u); w.Write(0u); w.Write(name); w.Write(1u);
            w.Write(0x45u);
            const string options = @"SYSTEM\CurrentControlSet\Control\ProductOptions";
            Reg(options, "ProductPolicy", policy.ToArray(), RegistryValueKind.Binary);
            Reg(options, "ProductSuite", new[] { "Terminal Server" }, RegistryValueKind.MultiString);
            Reg(options, "ProductType", "ServerNT", RegistryValueKind.String);

            Assert.Equal(new[] { true, false },
                RuleResults(@"<bar:LicenseDword Value=""Example-Policy"" Comparison=""EqualTo"" Data=""1"" />",
                            @"<bar:LicenseDword Value=""Example-Policy"" Comparison=""EqualTo"" Data=""2"" />"));
        }

        [Fact]
        public void MachineFactsHelpers()
        {
            Assert.Equal("Test Windows Server", SysUtility.GetOSName());
            Assert.Equal("TEST-UUID-0001", SysUtility.GetUUID());
            Assert.Equal("00:11:22:33:44:55", SysUtility.GetMacAddress());
            Assert.Equal(Environment.MachineName, SysUtility.GetHostName(), StringComparer.OrdinalIgnoreCase);
            SysUtility.IPAddressProbeHost = "127.0.0.1";
            Assert.Equal("127.0.0.1", SysUtility.GetIPAddress());
            Assert.Equal(new Version(10, 0, 17763, 100), SysUtility.GetOSVersion());
            var windows = SysUtility.GetWindowsVersion();
            Assert.Equal(new[] { "3", "0", "0", "400", "17763", "de-de" },
                         new[] { windows.ProductType, windows.ServicePackMajor, windows.ServicePackMinor, windows.SuiteMask, windows.BuildNumber, windows.WindowsLanguage });
            var processor = SysUtility.GetProcessor();
            Assert.Equal(new[] { "9", "6", "2570" }, new[] { processor.Architecture, processor.Level, processor.Revision });
            Assert.Equal(Environment.UserName, SysUtility.GetCurrentUserCmd());

            string dir = Path.Combine(Root, "zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "content"));
            File.WriteAllText(Path.Combine(dir, "content", "a.txt"), "zipped");
            ZipFile.CreateFromDirectory(Path.Combine(dir, "content"), Path.Combine(dir, "a.zip"));
            SysUtility.ExtractZip(Path.Combine(dir, "a.zip"));
            Assert.Equal("zipped", File.ReadAllText(Path.Combine(dir, "a.txt")));

            Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\ABC\Patches\P1", "DisplayName", "Security Update for Example (KB8000002)", RegistryValueKind.String);
            Assert.True(SysUtility.GetInstalledStatus(Log, null, "KB8000002"));
            Assert.False(SysUtility.GetInstalledStatus(Log, null, "KB8000003"));
        }
    }
}
