/*
 * Takes one snapshot per scan of three sources: CBS package states from the registry, hotfix ids
 * from WMI's Win32_QuickFixEngineering, and every string value under the installer Products key.
 * GetState and RegistryInstalled then answer from memory. Build fills the three collections once
 * through BuildCBSStates, BuildQFESet and BuildProductValues, and the instance never changes
 * afterwards. GetLiveState reads the same sources directly for one KB using the same rules.
 * VerifyAgainstLiveRead uses it to compare the index with live reads, but only when a marker file
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using log4net;

namespace PatchScanner.Helper
{
    /// <summary>
    /// CBS Index : per-scan snapshot of the CBS package states, the installed QFE hotfix ids and the installer Products
    ///             registry values, so the predicate evaluation resolves KB state from memory instead of re-reading
    ///             the registry and WMI for every packageset row.
    /// </summary>
    public sealed class CbsIndex
    {
        /// <summary>
        /// Each subkey here is one package. ExtractKb parses the subkey name, and ResolveState
        /// reads its CurrentState value.
        /// </summary>
        public const string CBSROOT = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages";
        /// <summary>
        /// BuildProductValues reads this key recursively, and every string value found at any depth
        /// becomes one of the values RegistryInstalled searches.
        /// </summary>
        public const string PRODUCTSROOT = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
        /// <summary>
        /// ExtractKb accepts only package names that start with this prefix and also contain
        /// KBTOKEN; both checks ignore case.
        /// </summary>
        private const string PKGPREFIX = "Package_";
        private const string KBTOKEN = "_for_KB";

        /// <summary>
        /// Keyed by the KB digits alone, such as "123456", ignoring case. It holds only non-zero
        /// states, one per KB: the first non-zero one found in registry subkey order.
        /// </summary>
        private readonly Dictionary<string, long> cbsStateByKb;
        /// <summary>
        /// Holds the hotfix ids as WMI reports them, trimmed and compared ignoring case, such as
        /// "KB123456". That is why GetState puts the "KB" prefix back before looking an id up.
        /// </summary>
        private readonly HashSet<string> qfeKbs;
        /// <summary>
        /// Uses the default comparer, so two values count as duplicates only when they match
        /// exactly, case included.
        /// </summary>
        private readonly HashSet<string> productValues;

        public int PackageCount { get { return cbsStateByKb.Count; } }
        public int QFECount { get { return qfeKbs.Count; } }
        public int ProductValueCount { get { return productValues.Count; } }

        /// <summary>
        /// Private, so an index can only come from Build. The collections are kept as given.
        /// </summary>
        private CbsIndex(Dictionary<string, long> states, HashSet<string> qfe, HashSet<string> products)
        {
            this.cbsStateByKb = states;
            this.qfeKbs = qfe;
            this.productValues = products;
        }

        /// <summary>
        /// KB -> CurrentState from the CBS snapshot, installed (112) when only the QFE list carries the KB, else 0.
        /// </summary>
        public long GetState(string kbid)
        {
            // Example: " kb123456 " normalizes to "123456", which is the key form used in
            // cbsStateByKb.
            string normalizedKb = NormalizeKb(kbid);
            // Null, empty or bare "KB" input normalizes to empty and returns 0 without any lookup.
            if (normalizedKb.Length == 0)
            {
                return 0L;
            }
            long state;
            if (cbsStateByKb.TryGetValue(normalizedKb, out state))
            {
                return state;
            }
            // Reached only when no CBS package produced a non-zero state for this KB.
            return qfeKbs.Contains("KB" + normalizedKb) ? 112L : 0L;
        }

        /// <summary>
        /// Any installer-registered product value containing the KB string.
        /// </summary>
        public bool RegistryInstalled(string kbid)
        {
            // The raw kbid is searched, not a normalized one, so "KB123456" and "123456" can give
            // different answers. The match is ordinal and case-sensitive, and the scan stops at
            // the first value that contains the text.
            if (string.IsNullOrEmpty(kbid))
            {
                return false;
            }
            foreach (string productValue in productValues)
            {
                if (productValue.Contains(kbid))
                {
                    return true;
                }
            }
            return false;
        }

        public static CbsIndex Build(ILog logger)
        {
            // The three snapshots do not depend on each other. Each one catches and logs its own
            // failure and returns whatever it gathered, so Build still returns an index, possibly
            // with empty parts, when the registry or WMI cannot be read.
            Dictionary<string, long> cbsStates = BuildCBSStates(logger);
            HashSet<string> qfeSet = BuildQFESet(logger);
            HashSet<string> productSet = BuildProductValues(logger);
            logger.Info(string.Format("CBS index built : {0} serviced KB package(s), {1} QFE hotfix(es), {2} installer product value(s).", cbsStates.Count, qfeSet.Count, productSet.Count));
            return new CbsIndex(cbsStates, qfeSet, productSet);
        }

        private static HashSet<string> BuildProductValues(ILog logger)
        {
            HashSet<string> productSet = new HashSet<string>();
            try
            {
                // FlattenValues treats each Dictionary<string, object> in the returned tree as a
                // nested level and each string as a leaf. Any exception here, including one from a
                // null tree, leaves the set empty.
                Dictionary<string, object> registryTree = RegUtil.GetAllValues(PRODUCTSROOT, null, null);
                FlattenValues(logger, registryTree, productSet);
            }
            catch (Exception ex)
            {
                logger.Error("Installer Products index build failed, Error '" + ex.Message + "' " + ex.StackTrace);
            }
            return productSet;
        }

        private static void FlattenValues(ILog logger, Dictionary<string, object> node, HashSet<string> sink)
        {
            foreach (string key in node.Keys)
            {
                try
                {
                    object value = node[key];
                    // Values of any other type are ignored, and empty strings are dropped.
                    if (value is string)
                    {
                        string text = Convert.ToString(value);
                        if (!string.IsNullOrEmpty(text))
                        {
                            sink.Add(text);
                        }
                    }
                    else if (value is Dictionary<string, object>)
                    {
                        // Recurses once per nested level, and the same sink collects leaves from
                        // every depth.
                        FlattenValues(logger, (Dictionary<string, object>)value, sink);
                    }
                }
                catch (Exception ex)
                {
                    // The catch is per key, so one bad entry does not stop its sibling entries
                    // from being read.
                    logger.Error("Key " + key + ", Error '" + ex.Message + "' " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Gives the same answer GetState would, but from direct reads. It returns the first
        /// non-zero state among matching packages in subkey order, which is the same package
        /// BuildCBSStates keeps, so live and indexed results agree when nothing changed in between.
        /// </summary>
        public static long GetLiveState(ILog logger, string kbid)
        {
            string normalizedKb = NormalizeKb(kbid);
            if (normalizedKb.Length == 0)
            {
                return 0L;
            }
            try
            {
                string[] packageNames = RegUtil.GetSubKeys(CBSROOT);
                if (packageNames != null)
                {
                    foreach (string packageName in packageNames)
                    {
                        // Compares the digits parsed from each package name with the normalized
                        // KB, ignoring case.
                        if (!string.Equals(ExtractKb(packageName), normalizedKb, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // A matching package whose resolved state is 0, or that has no
                        // CurrentState, does not end the search; the next matching package is
                        // tried.
                        long state = ResolveState(packageName, packageNames);
                        if (state != 0L)
                        {
                            return state;
                        }
                    }
                }
                // Backslashes and single quotes are escaped so the KB stays inside the quoted WQL
                // literal. For example, "12'3" becomes "12\'3".
                string escapedKb = normalizedKb.Replace("\\", "\\\\").Replace("'", "\\'");
                // Any returned row counts as installed, matching GetState's 112 when only the
                // hotfix list carries the KB.
                foreach (ManagementObject hotfix in WMIUtil.RunQuery("SELECT HotFixID FROM Win32_QuickFixEngineering WHERE HotFixID = 'KB" + escapedKb + "'"))
                {
                    if (hotfix != null)
                    {
                        return 112L;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in either the registry read or the WMI query is logged and gives 0,
                // the same result as not installed.
                logger.Error("Error '" + ex.Message + "' " + ex.StackTrace);
            }
            return 0L;
        }

        private static Dictionary<string, long> BuildCBSStates(ILog logger)
        {
            Dictionary<string, long> states = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string[] packageNames = RegUtil.GetSubKeys(CBSROOT);
                // With no readable subkeys the map stays empty, and GetState answers only from the
                // QFE set.
                if (packageNames == null)
                {
                    logger.Error("CBS packages key '" + CBSROOT + "' not readable. CBS index is empty, scan will fall back to QFE only.");
                    return states;
                }
                foreach (string packageName in packageNames)
                {
                    try
                    {
                        string kb = ExtractKb(packageName);
                        // A KB already in the map has a non-zero state, so later packages for it
                        // are skipped. A KB whose earlier package resolved to 0 was never added,
                        // so a later package can still supply its state.
                        if (kb.Length == 0 || states.ContainsKey(kb))
                        {
                            continue;
                        }
                        // If reading or converting the state throws, the catch below skips only
                        // this package.
                        long state = ResolveState(packageName, packageNames);
                        if (state != 0L)
                        {
                            states[kb] = state;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("CBS package '" + packageName + "' skipped, Error '" + ex.Message + "' " + ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error '" + ex.Message + "' " + ex.StackTrace);
            }
            return states;
        }

        private static HashSet<string> BuildQFESet(ILog logger)
        {
            HashSet<string> hotfixIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Lists every hotfix. Rows with a null or empty HotFixID are skipped.
                foreach (ManagementObject hotfix in WMIUtil.RunQuery("SELECT HotFixID FROM Win32_QuickFixEngineering"))
                {
                    try
                    {
                        string hotfixId = Convert.ToString(hotfix["HotFixID"]);
                        if (!string.IsNullOrEmpty(hotfixId))
                        {
                            // Trimmed so the "KB" + digits lookup in GetState matches even when
                            // WMI pads the id.
                            hotfixIds.Add(hotfixId.Trim());
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("QFE row skipped, Error '" + ex.Message + "' " + ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("QFE index build failed, Error '" + ex.Message + "' " + ex.StackTrace);
            }
            return hotfixIds;
        }

        internal static string ExtractKb(string packageName)
        {
            if (string.IsNullOrEmpty(packageName) || !packageName.StartsWith(PKGPREFIX, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            // Only the first occurrence of the token is examined.
            int tokenIndex = packageName.IndexOf(KBTOKEN, StringComparison.OrdinalIgnoreCase);
            if (tokenIndex < 0)
            {
                return string.Empty;
            }
            // Worked example: for "Package_for_KB123456~x", the token is at index 7, so start is
            // 14. Digits run until '~', giving "123456". A non-digit right after the token gives
            // an empty result.
            int start = tokenIndex + KBTOKEN.Length;
            int end = start;
            while (end < packageName.Length && char.IsDigit(packageName[end]))
            {
                end++;
            }
            return end > start ? packageName.Substring(start, end - start) : string.Empty;
        }

        private static long ResolveState(string packageName, string[] allPackageNames)
        {
            string stateKey = packageName;
            // Only the first value name under the package's Owners subkey is used. When that name
            // is present, the state is read from the owning package instead of this one.
            string[] owners = RegUtil.GetValueNames(CBSROOT + @"\" + packageName + @"\Owners");
            if (owners != null && owners.Length != 0 && !string.IsNullOrEmpty(owners[0]))
            {
                stateKey = ResolveOwnerKey(owners[0], allPackageNames);
            }
            object currentState = RegUtil.GetRegValue(CBSROOT + @"\" + stateKey, "CurrentState");
            // A missing value gives 0. A non-numeric value makes Convert.ToInt64 throw, and
            // callers catch that per package.
            return currentState == null ? 0L : Convert.ToInt64(currentState);
        }

        private static string ResolveOwnerKey(string ownerName, string[] allPackageNames)
        {
            // Without a package list, the owner name is used as the key unchanged.
            if (allPackageNames == null)
            {
                return ownerName;
            }
            // An exact match, ignoring case, wins first and is returned in the casing stored in
            // the list.
            foreach (string packageName in allPackageNames)
            {
                if (string.Equals(packageName, ownerName, StringComparison.OrdinalIgnoreCase))
                {
                    return packageName;
                }
            }
            // Otherwise the first package in list order whose name starts with the owner name is
            // used; for example, owner "Package_X" matches "Package_X~abc". If neither search
            // matches, the owner name is returned unchanged.
            foreach (string packageName in allPackageNames)
            {
                if (packageName.StartsWith(ownerName, StringComparison.OrdinalIgnoreCase))
                {
                    return packageName;
                }
            }
            return ownerName;
        }

        /// <summary>
        /// Runs only when cbsverify.txt exists in the application base directory. For every KB
        /// known to the index, it compares both index lookups against live reads and logs each
        /// difference.
        /// </summary>
        public static void VerifyAgainstLiveRead(ILog logger, CbsIndex index)
        {
            try
            {
                if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cbsverify.txt")))
                {
                    return;
                }
                HashSet<string> kbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Reads the private collections of the given instance directly. CBS digits and
                // normalized QFE ids merge into one case-insensitive set, so a KB present in both
                // sources is checked only once.
                foreach (string kb in index.cbsStateByKb.Keys)
                {
                    kbs.Add(kb);
                }
                foreach (string hotfixId in index.qfeKbs)
                {
                    kbs.Add(NormalizeKb(hotfixId));
                }
                // Each KB can add up to two mismatches: one for its state and one for its
                // installer-products result.
                int mismatches = 0;
                logger.Info(string.Format("===== CBS index verification started for {0} KB(s) =====", kbs.Count));
                foreach (string kb in kbs)
                {
                    try
                    {
                        long indexState = index.GetState(kb);
                        long liveState = GetLiveState(logger, kb);
                        if (indexState != liveState)
                        {
                            mismatches++;
                            // Casting to CBS_STATE only changes how the number is printed in the
                            // log, as the enum name when one matches.
                            logger.Error(string.Format("CBS index MISMATCH for KB{0} : index '{1}' live '{2}'.", kb, (CBS_STATE)indexState, (CBS_STATE)liveState));
                        }
                        bool indexInstalled = index.RegistryInstalled(kb);
                        // Both sides receive the same KB text from the set, usually digits only.
                        bool liveInstalled = SysUtility.GetInstalledStatus(logger, null, kb);
                        if (indexInstalled != liveInstalled)
                        {
                            mismatches++;
                            logger.Error(string.Format("Installer Products index MISMATCH for KB{0} : index '{1}' live '{2}'.", kb, indexInstalled, liveInstalled));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("CBS index verification failed for KB" + kb + ", Error '" + ex.Message + "' " + ex.StackTrace);
                    }
                }
                logger.Info(string.Format("===== CBS index verification done : {0} KB(s) checked, {1} mismatch(es) =====", kbs.Count, mismatches));
            }
            catch (Exception ex)
            {
                logger.Error("Error '" + ex.Message + "' " + ex.StackTrace);
            }
        }

        internal static string NormalizeKb(string kbid)
        {
            if (string.IsNullOrEmpty(kbid))
            {
                return string.Empty;
            }
            // Trims, removes one leading "KB" ignoring case, then trims again, so " kb 123456 "
            // becomes "123456". Other prefixes are kept; "Q123" stays "Q123".
            string normalizedKb = kbid.Trim();
            if (normalizedKb.StartsWith("KB", StringComparison.OrdinalIgnoreCase))
            {
                normalizedKb = normalizedKb.Substring(2);
            }
            return normalizedKb.Trim();
        }
    }
}
