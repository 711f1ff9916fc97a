using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PatchScanner;
using PatchScanner.Helper;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PatchScanner.Tests
{
    /// <summary>
    /// The machine the scans run against: a private Mono registry store and data folder for this
    /// test run, and folders of update definitions written by the tests.
    /// </summary>
    static class Machine
    {
        public const string CBS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "psmachine-" + Guid.NewGuid().ToString("N"));
        public static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Machine));

        static Machine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.CreateDirectory(DataDir);
            // What systeminfo, WMI and the licensing API say of this machine.
            Environment.SetEnvironmentVariable("WINSTUB_STATE", Path.Combine(Root, "winstub"));
            Environment.SetEnvironmentVariable("LANG", "de_DE.UTF-8");
            Environment.SetEnvironmentVariable("WINSTUB_WMI", Path.Combine(Root, "wmi.xml"));
            File.WriteAllText(Path.Combine(Root, "wmi.xml"), @"<repository>
  <namespace name='root\cimv2'>
    <instance class='Win32_OperatingSystem'>
      <property name='Caption'>Test Windows Server</property>
      <property name='Version'>10.0.17763</property>
      <property name='ProductType' type='uint32'>3</property>
      <property name='ServicePackMajorVersion' type='uint16'>0</property>
      <property name='ServicePackMinorVersion' type='uint16'>0</property>
      <property name='SuiteMask' type='uint32'>400</property>
      <property name='OperatingSystemSKU' type='uint32'>7</property>
    </instance>
    <instance class='Win32_ComputerSystemProduct'><property name='UUID'>TEST-UUID-0001</property></instance>
    <instance class='Win32_NetworkAdapter'>
      <property name='AdapterType'>Ethernet 802.3</property>
      <property name='PhysicalAdapter' type='boolean'>false</property>
      <property name='NetEnabled' type='boolean'>true</property>
      <property name='MACAddress'>AA-AA-AA-AA-AA-AA</property>
    </instance>
    <instance class='Win32_NetworkAdapter'>
      <property name='AdapterType'>Ethernet 802.3</property>
      <property name='PhysicalAdapter' type='boolean'>true</property>
      <property name='NetEnabled' type='boolean'>true</property>
      <property name='MACAddress'>00-11-22-33-44-55</property>
    </instance>
    <instance class='Win32_Processor'>
      <property name='Architecture' type='uint16'>9</property>
      <property name='Level' type='uint16'>6</property>
      <property name='Revision' type='uint16'>2570</property>
    </instance>
    <instance class='Win32_QuickFixEngineering'><property name='HotFixID'>KB8000001</property></instance>
  </namespace>
  <namespace name='ROOT\CIMV2\TerminalServices'>
    <instance class='Win32_TerminalServiceSetting'><property name='TerminalServerMode' type='uint32'>1</property></instance>
  </namespace>
</repository>");
            Environment.SetEnvironmentVariable("SLC_POLICY_FILE", Path.Combine(Root, "policy.txt"));
            File.WriteAllText(Path.Combine(Root, "policy.txt"), "Example-Policy dword 1\n");
            const string nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            Reg(nt, "CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
            Reg(nt, "CurrentMinorVersionNumber", 0, RegistryValueKind.DWord);
            Reg(nt, "CurrentBuildNumber", "17763", RegistryValueKind.String);
            Reg(nt, "UBR", 100, RegistryValueKind.DWord);
        }

        public static string DataDir { get { return Path.Combine(Root, "data"); } }

        public static void Reg(string subkey, string name, object value, RegistryValueKind kind)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + subkey, name, value, kind);
        }

        public static void CbsPackage(string kb, int state)
        {
            Reg(CBS + @"\Package_for_KB" + kb + "~0~amd64~~10.0.1.0", "CurrentState", state, RegistryValueKind.DWord);
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        public static string Definition(string id, string type = "Software", string kb = null, string prerequisite = null,
                                        string bundled = null, string isInstalled = null, string isInstallable = null,
                                        string program = null, string arguments = null, string product = null, string release = null)
        {
            return "<upd:Update xmlns:upd=\"urn:upd\" xmlns:bar=\"urn:bar\" xmlns:lar=\"urn:lar\" xmlns:cbsar=\"urn:cbsar\" xmlns:mar=\"urn:mar\" xmlns:cmd=\"urn:cmd\">"
                + "<upd:UpdateIdentity UpdateID=\"" + id + "\" RevisionNumber=\"1\" />"
                + "<upd:Properties UpdateType=\"" + type + "\""
                + (product == null ? "" : " ProductName=\"" + product + "\" ReleaseVersion=\"" + release + "\"") + ">"
                + (kb == null ? "" : "<upd:KBArticleID>" + kb + "</upd:KBArticleID>") + "</upd:Properties>"
                + "<upd:Relationships>"
                + (prerequisite == null ? "" : "<upd:Prerequisites><upd:UpdateIdentity UpdateID=\"" + prerequisite + "\" /></upd:Prerequisites>")
                + (bundled == null ? "" : "<upd:BundledUpdates><upd:UpdateIdentity UpdateID=\"" + bundled + "\" /></upd:BundledUpdates>")
                + "</upd:Relationships>"
                // An ApplicabilityRules element, even an empty one, counts as rules of the update's own.
                + (isInstalled == null && isInstallable == null ? "" : "<upd:ApplicabilityRules>"
                    + (isInstalled == null ? "" : "<upd:IsInstalled>" + isInstalled + "</upd:IsInstalled>")
                    + (isInstallable == null ? "" : "<upd:IsInstallable>" + isInstallable + "</upd:IsInstallable>")
                    + "</upd:ApplicabilityRules>")
                + (program == null ? "" : "<upd:HandlerSpecificData><cmd:InstallCommand Program=\"" + program + "\" Arguments=\"" + arguments + "\" /></upd:HandlerSpecificData>")
                + "</upd:Update>";
        }

        /// <summary>
        /// Writes the definitions (id, xml) into a new folder with allpatchlist.txt lines as given.
        /// </summary>
        public static string Folder(IEnumerable<string> listLines, params string[][] definitions)
        {
            string dir = Path.Combine(Root, "defs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var d in definitions)
                File.WriteAllText(Path.Combine(dir, d[0] + ".xml"), d[1]);
            File.WriteAllLines(Path.Combine(dir, "allpatchlist.txt"), listLines);
            return dir;
        }

        public static PSMain Scan(string folder, string categories = "*")
        {
            var scanner = new PSMain();
            scanner.UpdateCatagories(categories);
            scanner.UpdatePatchList(folder);
            scanner.StartScan(Log);
            return scanner;
        }

        public static readonly string[] StatusNames = { "READY", "NOTREADY", "INSTALLED", "PARTIALLYINSTALLED", "UNKNOWN", "Unknown" };

        public static Dictionary<string, string> Statuses(PSMain scanner)
        {
            var result = new Dictionary<string, string>();
            foreach (string status in StatusNames)
                foreach (clsPatchData p in scanner.GetPatchResult(status))
                    result[p.patchUuid] = status;
            return result;
        }

        /// <summary>
        /// One update per rule, with the rule as IsInstalled and an installable that holds, so the
        /// update is READY exactly when the rule holds and NOTREADY when it fails.
        /// </summary>
        public static bool[] RuleResults(params string[] rules)
        {
            var ids = rules.Select(r => NewId()).ToArray();
            var folder = Folder(ids.Select(id => id + ",Security Updates,1700000000000"),
                                rules.Select((r, i) => new[] { ids[i], Definition(ids[i], isInstalled: r, isInstallable: "<lar:True />") }).ToArray());
            var statuses = Statuses(Scan(folder));
            return ids.Select(id =>
            {
                if (statuses[id] != "READY" && statuses[id] != "NOTREADY") throw new Exception("unexpected status " + statuses[id]);
                return statuses[id] == "READY";
            }).ToArray();
        }
    }
}
