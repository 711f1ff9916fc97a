using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static PatchScanner.Tests.Machine;

namespace PatchScanner.Tests
{
    public class ScanTests
    {
        private const string Edition = @"<bar:RegSz Key=""HKEY_LOCAL_MACHINE"" Subkey=""SOFTWARE\ScanTests"" Value=""Edition"" Comparison=""EqualTo"" Data=""Pro"" />";
        private const string NotEdition = @"<bar:RegSz Key=""HKEY_LOCAL_MACHINE"" Subkey=""SOFTWARE\ScanTests"" Value=""Edition"" Comparison=""EqualTo"" Data=""Home"" />";

        static ScanTests()
        {
            Reg(@"SOFTWARE\ScanTests", "Edition", "Pro", RegistryValueKind.String);
        }

        // A folder as in job 1: detectoids, a standalone update, a bundle, sub-KBs and another category.
        private static string[] ids = Enumerable.Range(0, 8).Select(i => NewId()).ToArray();
        private static string Det => ids[0];
        private static string DetNo => ids[1];
        private static string Standalone => ids[2];
        private static string Blocked => ids[3];
        private static string Bundle => ids[4];
        private static string Child => ids[5];
        private static string WithSubKbs => ids[6];
        private static string Driver => ids[7];

        private static string JobFolder()
        {
            CbsPackage("6000302", 112);
            return Folder(new[]
            {
                Standalone + ",Security Updates,1700000000000",
                Blocked + ",Security Updates,1700000000000",
                Bundle + ",Security Updates,1700000000000",
                WithSubKbs + ",Security Updates,1700000000000,\"KB6000302,KB6000303\"",
                Driver + ",Drivers,1700000000000",
            },
            new[] { Det, Definition(Det, "Detectoid", isInstalled: Edition) },
            new[] { DetNo, Definition(DetNo, "Detectoid", isInstalled: NotEdition) },
            new[] { Standalone, Definition(Standalone, kb: "6000101", prerequisite: Det, isInstalled: "<lar:True />", isInstallable: "<lar:True />", program: "wusa.exe", arguments: "/quiet a.msu") },
            new[] { Blocked, Definition(Blocked, kb: "6000102", prerequisite: DetNo, isInstalled: "<lar:True />", isInstallable: "<lar:True />") },
            new[] { Bundle, Definition(Bundle, kb: "6000201", prerequisite: Det, bundled: Child) },
            new[] { Child, Definition(Child, isInstalled: "<lar:False />", isInstallable: Edition, program: "wusa.exe", arguments: "/quiet child.msu") },
            new[] { WithSubKbs, Definition(WithSubKbs, kb: "6000301", isInstalled: "<lar:True />", isInstallable: "<lar:True />") },
            new[] { Driver, Definition(Driver, kb: "6000401", isInstalled: "<lar:True />", isInstallable: "<lar:True />") });
        }

        [Fact]
        public void IndexAndScanFolder()
        {
            var statuses = Statuses(Scan(JobFolder(), "Security Updates"));

            Assert.Equal("READY", statuses[Standalone]);
            Assert.Equal("NOTREADY", statuses[Blocked]);
            Assert.Equal("READY", statuses[Bundle]);
            Assert.Equal("PARTIALLYINSTALLED", statuses[WithSubKbs]);
            Assert.Equal("Unknown", statuses[Driver]);
            Assert.Equal(5, statuses.Count);
        }

        [Fact]
        public void ScanSingleFileThenStartScan()
        {
            string folder = JobFolder();
            var scanner = new PSMain();
            scanner.UpdateCatagories("*");
            scanner.ScanSingleFile(Path.Combine(folder, Bundle + ".xml"));
            scanner.StartScan(Log);

            Assert.Equal(new Dictionary<string, string> { { Bundle, "READY" } }, Statuses(scanner));
        }

        [Fact]
        public void ResultsHandlerDataAndSavedData()
        {
            var scanner = Scan(JobFolder(), "Security Updates");

            Assert.Equal(new[] { Standalone, Bundle }.OrderBy(s => s), scanner.GetPatchResult("READY").Cast<PatchScanner.Helper.clsPatchData>().Select(p => p.patchUuid).OrderBy(s => s));
            var bundleHandler = scanner.GetHandlerData(Bundle);
            Assert.Equal("wusa.exe", bundleHandler.program);
            Assert.Equal("/quiet child.msu", bundleHandler.argument);
            Assert.Null(scanner.GetHandlerData(NewId()));
            var specific = scanner.GetHandlerSpecificData().Select(d => d.Single()).ToList();
            Assert.Contains(new KeyValuePair<string, string>("wusa.exe", "/quiet a.msu"), specific);
            Assert.Contains(new KeyValuePair<string, string>("wusa.exe", "/quiet child.msu"), specific);

            // patchScan.data is what a new PSMain starts from.
            Assert.Equal(Statuses(scanner), Statuses(new PSMain()));
        }

        [Fact]
        public void MonitorStatusPublishesAndListCompletes()
        {
            var scanner = new PSMain();
            int published = 0, completed = 0;
            scanner.publistResult += s => published++;
            scanner.listCompleted += s => completed++;
            scanner.SetMonitorStatus("READY;PARTIALLYINSTALLED", 1);
            scanner.UpdateCatagories("*");
            scanner.UpdatePatchList(JobFolder());
            scanner.StartScan(Log);

            // Three matches against a threshold of 1: published once on the second, then the threshold doubles.
            Assert.Equal(1, published);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void InstalledListDefenderKbsAndFullScan()
        {
            string folder = JobFolder();
            var scanner = new PSMain();
            // A longer KB number in the list is another update's.
            scanner.UpdateInstalledResult("KB60003031");
            scanner.UpdateCatagories("*");
            scanner.UpdatePatchList(folder);
            scanner.StartScan(Log);
            Assert.Equal("PARTIALLYINSTALLED", Statuses(scanner)[WithSubKbs]);

            scanner.UpdateInstalledResult("KB6000302;KB6000303");
            scanner.StartScan(Log);
            Assert.Equal("INSTALLED", Statuses(scanner)[WithSubKbs]);

            // A Defender KB counts from the installed list only when the update is in the history.
            scanner.UpdateDefenderKBIDs("6000303");
            scanner.StartScan(Log);
            Assert.Equal("PARTIALLYINSTALLED", Statuses(scanner)[WithSubKbs]);

            scanner.SetFullScan();
            Assert.Empty(Statuses(scanner));
        }
    }
}
