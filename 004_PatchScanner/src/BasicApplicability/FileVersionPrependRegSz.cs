/*
 * Compares the ProductVersion of a file whose folder is read from a registry string value with a
 * version from the rule XML, and appends 1 or 0 to ARResult.AppRuleResult. The XML constructor
 * reads the attributes, fetches the folder from Value under Key\Subkey, joins it with Path and
 * loads FileVersionInfo, all once. Compare only evaluates that snapshot and logs it. The
 * comparison rules match FileVersion: exact string equality for EqualTo and
 * SysUtility.VersionToInt64 for the ordered tests, with the file's version on the left.
 */
using PatchScanner.Helper;
using System;
using System.Xml;

namespace PatchScanner.BasicApplicability
{
    [Serializable]
    public class FileVersionPrependRegSz
    {
        public string Comparison { get; set; }
        public string Key { get; set; }
        public string apppath { get; set; }
        public bool RegType32 { get; set; }
        public string Subkey { get; set; }
        public string Value { get; set; }
        public string Version { get; set; }
        public System.Diagnostics.FileVersionInfo fileversioninfo { get; set; }

        /// <summary>
        /// Holds the registry folder captured during XML construction; Compare reuses it when
        /// building the path it logs.
        /// </summary>
        private string pathInReg=string.Empty;

        public FileVersionPrependRegSz() { }

        public FileVersionPrependRegSz(XmlNode xnode)
        {
            foreach (XmlAttribute attr in xnode.Attributes)
            {
                if (attr.LocalName == "Path")
                {
                    this.apppath = attr.Value;
                }
                else if (attr.LocalName == "RegType32")
                {
                    // Convert.ToBoolean accepts true or false in any letter case. Any other text
                    // throws outside the try below, so the constructor fails.
                    this.RegType32 = Convert.ToBoolean(attr.Value);
                }
                else if (attr.LocalName == "Key")
                {
                    this.Key = attr.Value;
                }
                else if (attr.LocalName == "Subkey")
                {
                    this.Subkey = attr.Value;
                    // Key and Subkey are later joined with a backslash, so a Subkey of \Vendor\App
                    // would otherwise give Key\\Vendor\App.
                    if (Subkey.StartsWith(@"\"))
                        Subkey = Subkey.Substring(1);
                }
                else if (attr.LocalName == "Value")
                {
                    this.Value = attr.Value;
                }
                else if (attr.LocalName == "Version")
                {
                    this.Version = attr.Value;
                }
                else if (attr.LocalName == "Comparison")
                {
                    this.Comparison = attr.Value;
                }
            }
            // The registry read, path join and version lookup share one try. If any step throws,
            // the message and stack trace go to Error.log at level 0 and fileversioninfo stays
            // null.
            try
            {
                pathInReg = System.Convert.ToString(RegUtil.GetRegValue(Key + @"\" + Subkey, Value));
                // One leading backslash is trimmed so that Path.Combine keeps the registry folder.
                if (apppath.StartsWith(@"\"))
                    apppath = apppath.Substring(1);
                // For example, a registry folder of C:\Vendor\App and a Path of \bin\core.dll
                // yield C:\Vendor\App\bin\core.dll.
                fileversioninfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(pathInReg,apppath));
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog("Error.log", 0, "Error " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Sets only path, comparison and version, with no registry read or version lookup, so
        /// Compare records 0 unless fileversioninfo is assigned.
        /// </summary>
        public FileVersionPrependRegSz(string csidl, string path, string comparison, string version)
        {

            this.apppath = path;
            this.Comparison = comparison;
            this.Version = version;
        }

        public void Compare(string patchloggerfile, int level,ref ARResult arresult)
        {
            bool Result = false;
            string location = System.IO.Path.Combine(pathInReg,apppath);
            string sresult = "Comparison : " + Comparison + " Check : " + Version + " ";
            // A null fileversioninfo means construction failed or skipped the lookup; in that case
            // the log line includes the combined path.
            if (fileversioninfo != null)
            {
                sresult = sresult + "actual : " + fileversioninfo.ProductVersion + " ";
                // As in FileVersion, verCompare1 is the rule's version and verCompare2 the file's,
                // and an unknown Comparison leaves Result false.
                switch (Comparison)
                {
                    case "EqualTo":
                        if (fileversioninfo.ProductVersion == Version) Result = true;
                        break;
                    case "GreaterThanOrEqualTo":
                        {
                            long verCompare1 = SysUtility.VersionToInt64(Version);
                            long verCompare2 = SysUtility.VersionToInt64(fileversioninfo.ProductVersion);
                            if (verCompare2 >= verCompare1)
                                Result = true;
                        }
                        break;
                    case "GreaterThan":
                        {
                            long verCompare1 = SysUtility.VersionToInt64(Version);
                            long verCompare2 = SysUtility.VersionToInt64(fileversioninfo.ProductVersion);
                            if (verCompare2 > verCompare1)
                                Result = true;
                        }
                        break;
                    case "LessThanOrEqualTo":
                        {
                            long verCompare1 = SysUtility.VersionToInt64(Version);
                            long verCompare2 = SysUtility.VersionToInt64(fileversioninfo.ProductVersion);
                            if (verCompare2 <= verCompare1)
                                Result = true;
                        }
                        break;
                    case "LessThan":
                        {
                            long verCompare1 = SysUtility.VersionToInt64(Version);
                            long verCompare2 = SysUtility.VersionToInt64(fileversioninfo.ProductVersion);
                            if (verCompare2 < verCompare1)
                                Result = true;
                        }
                        break;
                }
            }
            else
            {
                sresult = sresult + "fileversion is null. filepath : " + System.IO.Path.Combine(pathInReg, apppath);
                Result = false;
            }
           
            if (Result)
                arresult.AppRuleResult.Add(1);
            else
                arresult.AppRuleResult.Add(0);
            Logger.WritePatchLog(patchloggerfile, level, string.Format("FileVersion {0} result : {1}", sresult, Result));


        }
    }
}
