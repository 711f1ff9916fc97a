using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PatchScanner.Helper;
using Xunit;
using static PatchScanner.Tests.Machine;

namespace PatchScanner.Tests
{
    /// <summary>
    /// Each rule is scanned as the IsInstalled rule of an update: true where it holds, false where it fails.
    /// </summary>
    public class RuleTests
    {
        private const string K = @"Key=""HKEY_LOCAL_MACHINE"" Subkey=""SOFTWARE\RuleTests""";

        [Fact]
        public void LogicalOperators()
        {
            Assert.Equal(new[] { true, false, true, false, true, false, true, false },
                RuleResults("<lar:And><lar:True /><lar:True /></lar:And>",
                            "<lar:And><lar:True /><lar:False /></lar:And>",
                            "<lar:Or><lar:False /><lar:True /></lar:Or>",
                            "<lar:Or><lar:False /><lar:False /></lar:Or>",
                            "<lar:Not><lar:False /></lar:Not>",
                            "<lar:Not><lar:True /></lar:Not>",
                            "<lar:True />",
                            "<lar:False />"));
        }

        [Fact]
        public void RegistryRules()
        {
            Reg(@"SOFTWARE\RuleTests", "Build", 19045, RegistryValueKind.DWord);
            Reg(@"SOFTWARE\RuleTests", "Edition", "Professional", RegistryValueKind.String);
            // Expand strings are read expanded, as Windows does with its own SystemRoot.
            Environment.SetEnvironmentVariable("SystemRoot", @"C:\Windows");
            Reg(@"SOFTWARE\RuleTests", "Root", @"%SystemRoot%\System32", RegistryValueKind.ExpandString);
            Reg(@"SOFTWARE\RuleTests", "Version", "10.0.19045.1", RegistryValueKind.String);
            Reg(@"SOFTWARE\RuleTests\Loop\A\Info", "Name", "alpha", RegistryValueKind.String);
            Reg(@"SOFTWARE\RuleTests\Loop\B\Info", "Name", "beta", RegistryValueKind.String);
            const string loop = @"<bar:RegKeyLoop Key=""HKEY_LOCAL_MACHINE"" Subkey=""SOFTWARE\RuleTests\Loop"" TrueIf=""Any""><bar:RegSz Key=""HKEY_LOOP_TARGET"" Subkey=""Info"" Value=""Name"" Comparison=""EqualTo"" Data=""{0}"" /></bar:RegKeyLoop>";

            Assert.Equal(new[] { true, false, true, false, true, false, true, false, true, false, true, false, true, false },
                RuleResults("<bar:RegDword " + K + @" Value=""Build"" Comparison=""GreaterThanOrEqualTo"" Data=""19041"" />",
                            "<bar:RegDword " + K + @" Value=""Build"" Comparison=""LessThan"" Data=""19041"" />",
                            "<bar:RegSz " + K + @" Value=""Edition"" Comparison=""Contains"" Data=""FESS"" />",
                            "<bar:RegSz " + K + @" Value=""Edition"" Comparison=""BeginsWith"" Data=""Home"" />",
                            "<bar:RegExpandSz " + K + @" Value=""Root"" Comparison=""EqualTo"" Data=""c:\windows\system32"" />",
                            "<bar:RegExpandSz " + K + @" Value=""Root"" Comparison=""Contains"" Data=""SysWOW64"" />",
                            "<bar:RegKeyExists " + K + " />",
                            @"<bar:RegKeyExists Key=""HKEY_LOCAL_MACHINE"" Subkey=""SOFTWARE\RuleTests\Missing"" />",
                            "<bar:RegValueExists " + K + @" Value=""Build"" Type=""REG_DWORD"" />",
                            "<bar:RegValueExists " + K + @" Value=""Build"" Type=""REG_SZ"" />",
                            "<bar:RegSzToVersion " + K + @" Value=""Version"" Comparison=""GreaterThan"" Data=""10.0.19041.0"" />",
                            "<bar:RegSzToVersion " + K + @" Value=""Version"" Comparison=""LessThan"" Data=""10.0.19041.0"" />",
                            string.Format(loop, "beta"),
                            string.Format(loop, "gamma")));
        }

        [Fact]
        public void FileRules()
        {
            // Csidl 28 is local application data, which Mono takes from XDG_DATA_HOME.
            string dir = Path.Combine(DataDir, "RuleFiles");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "app.dll");
            File.Copy(typeof(RuleTests).Assembly.Location, file, true);
            File.SetLastWriteTimeUtc(file, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            long size = new FileInfo(file).Length;
            Reg(@"SOFTWARE\RuleTests\Files", "Dir", DataDir, RegistryValueKind.String);
            // Paths are written with a leading backslash, which every file rule trims.
            const string F = @"Csidl=""28"" Path=""\RuleFiles\app.dll""";
            const string R = @"Key=""HKEY_LOCAL_MACHINE"" Subkey=""SOFTWARE\RuleTests\Files"" Value=""Dir""";

            Assert.Equal(new[] { true, false, true, false, true, false, true, false, true, false, true, false, true, false },
                RuleResults("<bar:FileExists " + F + " />",
                            @"<bar:FileExists Csidl=""28"" Path=""\RuleFiles\missing.dll"" />",
                            "<bar:FileVersion " + F + @" Comparison=""GreaterThanOrEqualTo"" Version=""2.5.0.0"" />",
                            "<bar:FileVersion " + F + @" Comparison=""LessThan"" Version=""2.0.0.0"" />",
                            "<bar:FileVersionEx " + F + @" Comparison=""GreaterThan"" Version=""2.4.9.0"" />",
                            "<bar:FileVersionEx " + F + @" Comparison=""LessThanOrEqualTo"" Version=""2.4.9.0"" />",
                            "<bar:FileSize " + F + @" Comparison=""EqualTo"" Size=""" + size + @""" />",
                            "<bar:FileSize " + F + @" Comparison=""GreaterThan"" Size=""" + size + @""" />",
                            "<bar:FileModified " + F + @" Comparison=""GreaterThan"" Modified=""2019-06-01T00:00:00Z"" />",
                            "<bar:FileModified " + F + @" Comparison=""LessThan"" Modified=""2019-06-01T00:00:00Z"" />",
                            "<bar:FileExistsPrependRegSz " + R + @" Path=""\RuleFiles\app.dll"" />",
                            "<bar:FileExistsPrependRegSz " + R + @" Path=""\RuleFiles\missing.dll"" />",
                            "<bar:FileVersionPrependRegSz " + R + @" Path=""\RuleFiles\app.dll"" Comparison=""GreaterThanOrEqualTo"" Version=""2.0.0.0"" />",
                            "<bar:FileVersionPrependRegSz " + R + @" Path=""\RuleFiles\app.dll"" Comparison=""LessThan"" Version=""2.0.0.0"" />"));
        }

        [Fact]
        public void RunRegistryFetchesTheNamedProperties()
        {
            Reg(@"SOFTWARE\RunRegistry\A", "DisplayName", "alpha", RegistryValueKind.String);
            Reg(@"SOFTWARE\RunRegistry\A", "Size", 1, RegistryValueKind.DWord);
            Reg(@"SOFTWARE\RunRegistry\A\B", "DisplayName", "beta", RegistryValueKind.String);
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\RunRegistry";

            // The key's direct children, then, with a destination key, the whole tree below it.
            var children = (List<Dictionary<string, object>>)RegUtil.RunRegistry(key, null, null, "displayname");
            var tree = ((List<Dictionary<string, object>>)RegUtil.RunRegistry(key, null, "A", "displayname")).Single().Values.Cast<Dictionary<string, object>>();

            Assert.Equal(new[] { "alpha" }, children.SelectMany(values => values.Values));
            Assert.Equal(new[] { "alpha", "beta" }, tree.SelectMany(values => values.Values).OrderBy(v => v));
        }

        [Fact]
        public void CbsPackageInstalledByIdentity()
        {
            CbsPackage("7000001", 0x70);
            CbsPackage("7000002", 0x40);
            const string rule = @"<cbsar:CbsPackageInstalledByIdentity PackageIdentity=""Package_for_KB{0}~0~amd64~~10.0.1.0"" />";

            Assert.Equal(new[] { true, false, false },
                RuleResults(string.Format(rule, "7000001"), string.Format(rule, "7000002"), string.Format(rule, "7000003")));
        }

        [Fact]
        public void MsiRulesReadTheUninstallKeys()
        {
            const string code = "{11111111-2222-3333-4444-555555555555}";
            Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + code, "DisplayName", "Example", RegistryValueKind.String);
            const string missing = "{99999999-2222-3333-4444-555555555555}";

            Assert.Equal(new[] { true, false, true, false, true, false, true, false, true },
                RuleResults(@"<mar:MsiProductInstalled ProductCode=""" + code + @""" />",
                            @"<mar:MsiProductInstalled ProductCode=""" + missing + @""" />",
                            @"<mar:MsiPatchInstalled ProductCode=""" + code + @""" />",
                            @"<mar:MsiPatchInstalled ProductCode=""" + missing + @""" />",
                            @"<mar:MsiPatchInstallable ProductCode=""" + code + @""" />",
                            @"<mar:MsiPatchSuperseded ProductCode=""" + missing + @""" />",
                            @"<mar:MsiApplicationInstalled ProductCode=""" + code + @""" />",
                            @"<mar:MsiApplicationInstalled ProductCode=""" + missing + @""" />",
                            "<mar:MsiApplicationInstalled />"));
        }

        [Fact]
        public void ProductReleaseRules()
        {
            Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Update\TargetingInfo\Installed\Example.Product", "Version", "10.0.19041.3086", RegistryValueKind.String);

            Assert.Equal(new[] { true, false, true, false },
                RuleResults(@"<ProductReleaseVersion Name=""Example.Product"" Version=""10.0.19041.3000"" />",
                            @"<ProductReleaseVersion Name=""Example.Product"" Version=""10.0.19041.3000"" Comparison=""LessThan"" />",
                            @"<ProductReleaseInstalled Name=""Example.Product"" Version=""10.0.19041.3086"" Comparison=""EqualTo"" />",
                            @"<ProductReleaseInstalled Name=""Missing.Product"" Version=""1.0"" />"));
        }

        [Fact]
        public void TargetingInfoMarksAnUpdateInstalled()
        {
            const string ti = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Update\TargetingInfo\Installed\";
            Reg(ti + "Client.OS.RS2.AMD64", "Version", "10.0.19041.3086", RegistryValueKind.String);
            Reg(ti + "Microsoft.NetFX.amd64", "Version", "4.8.4400.0", RegistryValueKind.String);
            string osNewer = NewId(), osOtherBuild = NewId(), netNewer = NewId(), netOtherMinor = NewId();
            Func<string, string, string, string[]> def = (id, product, release) =>
                new[] { id, Definition(id, isInstalled: "<lar:False />", isInstallable: "<lar:True />", product: product, release: release) };
            var folder = Folder(new[] { osNewer, osOtherBuild, netNewer, netOtherMinor }.Select(id => id + ",Security Updates,1700000000000"),
                                def(osNewer, "Client.OS.RS2.AMD64", "10.0.19041.3000"),
                                def(osOtherBuild, "Client.OS.RS2.AMD64", "10.0.19045.1000"),
                                def(netNewer, "Microsoft.NetFX.amd64", "4.8.4300.0"),
                                def(netOtherMinor, "Microsoft.NetFX.amd64", "4.7.4000.0"));

            var statuses = Statuses(Scan(folder));

            Assert.Equal("INSTALLED", statuses[osNewer]);
            Assert.Equal("NOTREADY", statuses[osOtherBuild]);
            Assert.Equal("INSTALLED", statuses[netNewer]);
            Assert.Equal("NOTREADY", statuses[netOtherMinor]);
        }
    }
}
