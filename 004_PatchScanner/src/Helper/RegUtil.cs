/*
 * Reads the Windows registry from a full path string such as "HKEY_LOCAL_MACHINE\SOFTWARE\...".
 * GetHiveRegistry strips the root name and stores the matching hive in the static field. Each
 * public method then opens that hive in the OS's native view and reads the remaining subkey.
 * Because the hive travels through this shared static state, every public method calls
 * GetHiveRegistry before OpenBaseKey, and all callers share one hive value. GetAllValues walks a
 * tree into a flat dictionary keyed by full key names. RunRegistry collects per-child value
 * dictionaries and handles HKEY_USERS per user. Both turn values into strings through GetValues.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PatchScanner.Helper
{
    public class RegUtil
    {
        #region private fields
        /// <summary>
        /// Set by the latest GetHiveRegistry call and read right after it by the caller. A path
        /// with no known root name keeps whatever hive the previous call left, which is
        /// LocalMachine at start.
        /// </summary>
        private static RegistryHive hive = RegistryHive.LocalMachine;
        #endregion private fields
        #region private methods
        /// <summary>
        /// Maps a REG_* type name, compared case-insensitively, to RegistryValueKind. A name not in
        /// the switch, such as "reg_none", falls back to String. A null argument throws at
        /// ToLowerInvariant.
        /// </summary>
        private static RegistryValueKind GetRegDataType(string regdatatype)
        {
            RegistryValueKind regtype = RegistryValueKind.String;

            switch (regdatatype.ToLowerInvariant())
            {
                case "reg_sz":
                    regtype = RegistryValueKind.String;
                    break;
                case "reg_binary":
                    regtype = RegistryValueKind.Binary;
                    break;
                case "reg_dword":
                    regtype = RegistryValueKind.DWord;
                    break;
                case "reg_expand_sz":
                    regtype = RegistryValueKind.ExpandString;
                    break;
                case "reg_multi_sz":
                    regtype = RegistryValueKind.MultiString;
                    break;
                case "reg_qword":
                    regtype = RegistryValueKind.QWord;
                    break;
            }
            return regtype;
        }

        /// <summary>
        /// Splits a full path into hive and subkey path. The first root name found anywhere in the
        /// string sets hive, and every occurrence of it is removed. Then one leading backslash is
        /// dropped. Example: @"HKEY_CURRENT_USER\Software\Foo" sets CurrentUser and returns
        /// "Software\Foo". A path with no root name comes back unchanged apart from that backslash.
        /// </summary>
        private static string GetHiveRegistry(string regpath)
        {
            string rpath = regpath;
            if (regpath.Contains("HKEY_LOCAL_MACHINE")) { hive = RegistryHive.LocalMachine; rpath = regpath.Replace("HKEY_LOCAL_MACHINE", ""); }
            else if (regpath.Contains("HKEY_CLASSES_ROOT")) { hive = RegistryHive.ClassesRoot; rpath = regpath.Replace("HKEY_CLASSES_ROOT", ""); }
            else if (regpath.Contains("HKEY_CURRENT_USER")) { hive = RegistryHive.CurrentUser; rpath = regpath.Replace("HKEY_CURRENT_USER", ""); }
            else if (regpath.Contains("HKEY_USERS")) { hive = RegistryHive.Users; rpath = regpath.Replace("HKEY_USERS", ""); }
            else if (regpath.Contains("HKEY_CURRENT_CONFIG")) { hive = RegistryHive.CurrentConfig; rpath = regpath.Replace("HKEY_CURRENT_CONFIG", ""); }

            if (rpath.StartsWith("\\")) rpath = rpath.Substring(1);
            return rpath;
        }


        #endregion private methods

        #region public methods

        public static object GetRegValue(string regpath, string regvaluekey)
        {
            object retObject = null;

            string rpath = GetHiveRegistry(regpath);

            // Registry64 on a 64-bit OS makes even a 32-bit process read the native keys instead
            // of the WOW6432Node-redirected view.
            RegistryKey localkey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            if (localkey != null)
            {
                // OpenSubKey opens read-only and returns null for a missing key, so a missing key
                // or a missing value both give null here. Exceptions such as denied access are not
                // caught and reach the caller.
                RegistryKey regKey = localkey.OpenSubKey(rpath);
                if (regKey != null)
                {
                    retObject = regKey.GetValue(regvaluekey);
                }
            }
            return retObject;
        }

        /// <summary>
        /// True only when the key opens. A missing key or any exception from OpenSubKey, such as
        /// denied access, gives false.
        /// </summary>
        public static Boolean KeyExist(string regpath)
        {
            Boolean bret = false;
            string rpath = GetHiveRegistry(regpath);

            RegistryKey localkey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            if (localkey != null)
            {
                try
                {
                    RegistryKey regKey = localkey.OpenSubKey(rpath);
                    if (regKey != null) bret = true;
                }
                catch (Exception)
                {
                }
            }
            return bret;
        }

        /// <summary>
        /// True only when the key opens, the value exists, and its stored kind equals the kind
        /// mapped from regtype. For example, regtype "REG_DWORD" against a REG_QWORD value gives
        /// false. Any exception, including one from a null regtype, yields false.
        /// </summary>
        public static Boolean RegValueExist(string regpath, string regvaluekey, string regtype)
        {
            Boolean bret = false;
            string rpath = GetHiveRegistry(regpath);
            RegistryKey localkey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            if (localkey != null)
            {
                try
                {
                    RegistryKey regKey = localkey.OpenSubKey(rpath);
                    if (regKey != null)
                    {
                        object regVal = regKey.GetValue(regvaluekey);
                        if (regVal != null)
                        {
                            if (regKey.GetValueKind(regvaluekey) == GetRegDataType(regtype))
                            {
                                bret = true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return bret;
        }

        /// <summary>
        /// Returns null when the key is missing, but an empty array when it exists with no subkeys,
        /// so callers can tell the two apart.
        /// </summary>
        public static string[] GetSubKeys(string regpath)
        {
            string[] retObject = null;
            string rpath = GetHiveRegistry(regpath);
            RegistryKey localkey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            if (localkey != null)
            {
                RegistryKey regKey = localkey.OpenSubKey(rpath);
                if (regKey != null)
                {
                    retObject = regKey.GetSubKeyNames();
                }
            }
            return retObject;
        }

        /// <summary>
        /// Same null-versus-empty rule as GetSubKeys, applied to value names.
        /// </summary>
        public static string[] GetValueNames(string regpath)
        {
            string[] retObject = null;
            string rpath = GetHiveRegistry(regpath);
            RegistryKey localkey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            if (localkey != null)
            {
                RegistryKey regKey = localkey.OpenSubKey(rpath);
                if (regKey != null)
                {
                    retObject = regKey.GetValueNames();
                }
            }
            return retObject;
        }

        /// <summary>
        /// Always returns a dictionary, empty if the start key is missing. Its keys are full key
        /// names as RegistryKey.Name gives them, root included. Each value is that key's own
        /// dictionary of lower-cased value names to strings. Errors while opening the start key are
        /// not caught here.
        /// </summary>
        public static Dictionary<string, object> GetAllValues(string regpath, string keyfilter = null, string valuefilter = null)
        {
            Dictionary<string, object> retResults = new Dictionary<string, object>();
            string rpath = GetHiveRegistry(regpath);
            RegistryKey localkey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            RegistryKey regKey = localkey.OpenSubKey(rpath);
            if (regKey != null)
            {
                allvalues(regKey, ref retResults, keyfilter, valuefilter);
            }
            return retResults;
        }

        /// <summary>
        /// Depth-first walk that adds one entry per key with values, then recurses into each child,
        /// sharing dict across the whole recursion. A key whose filtered values come out empty adds
        /// nothing.
        /// </summary>
        private static void allvalues(RegistryKey rk, ref Dictionary<string, object> dict, string keyfilter = null, string valuefilter = null)
        {
            try
            {
                // Only add the keys, if any, associated with this key
                if (rk.ValueCount > 0)
                {
                    try
                    {
                        Dictionary<string, object> regKeyVals = GetValues(rk, valuefilter);
                        if (regKeyVals != null && regKeyVals.Count > 0)
                            dict.Add(rk.Name, regKeyVals);
                    }
                    catch (Exception)
                    {
                        // If building or adding the entry throws, it is tried once more. A second
                        // throw, such as a duplicate key name, reaches the outer catch and ends
                        // the walk of this key and all its subkeys.
                        dict.Add(rk.Name, GetValues(rk, valuefilter));
                    }
                }

                string[] subKeys = rk.GetSubKeyNames();
                foreach (string sk in subKeys)
                {
                    // A subkey that can't be opened is skipped and the walk goes on with its
                    // siblings; each opened subkey is closed after its branch.
                    try
                    {
                        using (RegistryKey subKey = rk.OpenSubKey(sk))
                        {
                            if (string.IsNullOrEmpty(keyfilter))
                            {
                                allvalues(subKey, ref dict, keyfilter, valuefilter);
                            }
                            else
                            {
                                if (subKey.Name.Contains(keyfilter)) { allvalues(subKey, ref dict, keyfilter, valuefilter); continue; }
                                allvalues(subKey, ref dict, keyfilter, valuefilter);
                            }
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Returns a list of value dictionaries, chosen by hive and destkey. Under HKEY_USERS, each
        /// user's copy of the path has its children read, giving one item per child. Elsewhere, a
        /// non-null destkey collects the whole subtree into a single item via IterateNode, and a
        /// null destkey gives one item per direct child. props limits the value names fetched in
        /// every branch.
        /// </summary>
        public static Object RunRegistry(string regpath, string regclass, string destkey, string props = null, string scanprops = null)
        {
            string rpath = GetHiveRegistry(regpath);
            RegistryKey localkey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            List<Dictionary<string, object>> retResults = new List<Dictionary<string, object>>();


            // Compares the opened base key's name, so this branch runs whenever the path named
            // HKEY_USERS. Example: @"HKEY_USERS\Software\Foo" reads "<sid>\Software\Foo" under
            // each subkey of HKEY_USERS, and users without that key are skipped.
            if (localkey.Name == "HKEY_USERS")
            {
                string[] values = localkey.GetSubKeyNames(); // to iterate entries for each user
                foreach (string item in values)
                {
                    try
                    {
                        RegistryKey userKey = localkey.OpenSubKey(item + "\\" + rpath);
                        if (userKey != null)
                        {
                            if (userKey.SubKeyCount > 0)
                            {
                                string[] keyList = userKey.GetSubKeyNames();
                                foreach (string item1 in keyList)
                                {
                                    // A child that can't be read is logged and its siblings are
                                    // still read; props names the values to fetch.
                                    try
                                    {
                                        RegistryKey regKey = userKey.OpenSubKey(item1);
                                        retResults.Add(GetValues(regKey, null, props));
                                    }
                                    catch (Exception exc1)
                                    {
                                        Logger.WritePatchLog("Patchscan.log", 1, "Error occured in RunRegistry (ignored, execution continues) : " + exc1.Message);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        //ignore.
                        Logger.WritePatchLog("Patchscan.log", 1, "Error occured in RunRegistry (ignored, execution continues) : " + exc.Message);
                    }
                }
            }
            else
            {
                // This open has no try of its own, so an exception here reaches the caller.
                // Failures inside the loop below are logged per child instead.
                RegistryKey regKey = localkey.OpenSubKey(rpath);
                if (regKey != null)
                {
                    if (destkey != null)
                    {
                        retResults.Add(IterateNode(regKey, regclass, destkey, props, scanprops));
                    }
                    else
                    {
                        string[] keyList = regKey.GetSubKeyNames();
                        foreach (string item1 in keyList)
                        {
                            try
                            {
                                RegistryKey regKey1 = regKey.OpenSubKey(item1);
                                retResults.Add(GetValues(regKey1, null, props));
                            }
                            catch (Exception exc)
                            {
                                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in RunRegistry (ignored, execution continues) : " + exc.Message);
                            }
                        }
                    }
                }
            }
            return retResults;
        }

        /// <summary>
        /// Builds a dictionary keyed by lower-cased value name, with the unnamed default value
        /// stored as "default". props, if given, is a comma list matched case-insensitively with
        /// spaces kept, so "a, b" matches "a" and " b". Binary data is decoded as UTF-8 text, a
        /// multi-string keeps only its first item, and anything else goes through Convert.ToString.
        /// valuefilter, when set, drops only those last values whose text lacks it. A value that
        /// throws, for example on a name clash after lower-casing, is skipped.
        /// </summary>
        private static Dictionary<string, object> GetValues(RegistryKey rk, string valuefilter = null, string props = null)
        {
            List<string> fetchproperties = new List<string>();
            if (props != null)
            {
                fetchproperties = props.ToLowerInvariant().Split(',').ToList();
            }
            Dictionary<string, object> dictKeys = new Dictionary<string, object>();
            foreach (var v in rk.GetValueNames())
            {
                string vname = v;
                if (string.IsNullOrEmpty(vname)) vname = "Default";
                try
                {
                    if (props == null || fetchproperties.Contains(v.ToLowerInvariant()))
                    {
                        object rval = rk.GetValue(v);
                        // An empty multi-string throws at [0] and is skipped by the catch. So is a
                        // value removed after GetValueNames, whose null result fails at GetType.
                        if (rval.GetType() == typeof(byte[]))
                            dictKeys.Add(vname.ToLowerInvariant(), System.Text.Encoding.UTF8.GetString((byte[])rval));
                        else if (rval.GetType() == typeof(string[]))
                            dictKeys.Add(vname.ToLowerInvariant(), ((string[])rval)[0]);
                        else
                        {
                            if (string.IsNullOrEmpty(valuefilter))
                                dictKeys.Add(vname.ToLowerInvariant(), Convert.ToString(rval));
                            else
                            {
                                if (Convert.ToString(rval).Contains(valuefilter))
                                    dictKeys.Add(vname.ToLowerInvariant(), Convert.ToString(rval));
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return dictKeys;
        }

        /// <summary>
        /// Collects every descendant of rk that has values into one dictionary. rk's own values are
        /// not included.
        /// </summary>
        private static Dictionary<string, object> IterateNode(RegistryKey rk, string regclass, string destkey, string props = null, string scanprops = null)
        {
            Dictionary<string, object> dictResults = new Dictionary<string, object>();
            IterateNode(rk, ref dictResults, props, scanprops);
            return dictResults;
        }

        /// <summary>
        /// Keys are Path.Combine of the parent's full name and the child name, e.g.
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\Foo" plus "Bar" gives
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\Foo\Bar". Each child is closed only after its whole subtree
        /// is walked.
        /// </summary>
        private static void IterateNode(RegistryKey rk, ref Dictionary<string, object> dict, string props, string scanprops)
        {
            try
            {
                string[] subKeys = rk.GetSubKeyNames();
                foreach (string sk in subKeys)
                {
                    RegistryKey subKey = null;
                    try
                    {
                        subKey = rk.OpenSubKey(sk);
                        // When subKey is null, ValueCount throws and is logged. The recursive call
                        // below then fails in GetSubKeyNames, logs again, and adds nothing for
                        // that branch.
                        if (subKey.ValueCount > 0) dict.Add(System.IO.Path.Combine(rk.Name, sk), GetValues(subKey, null, props));
                    }
                    catch (Exception exc1)
                    {
                        Logger.WritePatchLog("Patchscan.log", 1, "Error occured in IterateNode (ignored, execution continues) : " + exc1.Message);
                    }
                    // Recursion goes on even when opening or adding this node failed, so a bad node
                    // does not hide its siblings or children.
                    IterateNode(subKey, ref dict, props, scanprops);
                    if (subKey != null) subKey.Close();
                }
            }
            catch (Exception exc)
            {
                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in IterateNode (ignored, execution continues) : " + exc.Message);
            }
        }
        #endregion
    }
}
