/*
 * Compares a file's ProductVersion with a version from the rule XML and appends 1 or 0 to
 * ARResult.AppRuleResult. The XML constructor joins the special folder and path, loads
 * FileVersionInfo once and stores it in fileversioninfo; Compare only reads that snapshot. If
 * loading failed, or the object was built another way and fileversioninfo was never assigned,
 * Compare records 0. EqualTo compares version strings exactly, while the ordered comparisons go
 * through SysUtility.VersionToInt64.
 */
using PatchScanner.Helper;
using System;
using System.Xml;

namespace PatchScanner.BasicApplicability
{
    [Serializable]
    public class FileVersion
    {
        public string Csidl { get; set; }
        public string apppath { get; set; }
        public string Comparison { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Loaded by the XML constructor; stays null when the file is missing or the lookup throws.
        /// </summary>
        public System.Diagnostics.FileVersionInfo fileversioninfo { get; set; }
        public FileVersion() { }
        public FileVersion(XmlNode xnode)
        {
            foreach (XmlAttribute attr in xnode.Attributes)
            {
                if (attr.LocalName == "Csidl")
                {
                    this.Csidl = attr.Value;
                }
                else if (attr.LocalName == "Path")
                {
                    this.apppath = attr.Value;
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
            // One leading and one trailing backslash are trimmed, so for example \App\tool.exe
            // becomes App\tool.exe before it is combined with the folder.
            try
            {
                string appfolder = Environment.GetFolderPath((Environment.SpecialFolder)(Convert.ToInt32(Csidl)));
                if (apppath.StartsWith(@"\"))
                    apppath = apppath.Substring(1);
                if (apppath.EndsWith(@"\"))
                    apppath = apppath.Substring(0, apppath.Length - 1);
                // FileVersionInfo.GetVersionInfo throws FileNotFoundException for a missing file.
                // The empty catch below swallows that, and any Csidl conversion error, and leaves
                // fileversioninfo null.
                fileversioninfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(appfolder, apppath));
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Stores the four values without loading version information, so Compare records 0 until
        /// fileversioninfo is assigned.
        /// </summary>
        public FileVersion(string csidl, string path, string comparison, string version)
        {
            this.Csidl = csidl;
            this.apppath = path;
            this.Comparison = comparison;
            this.Version = version;
        }

        public void Compare(string patchloggerfile,int level,ref ARResult arresult)
        {

            bool Result = false;
            string sresult = string.Empty;
            if (fileversioninfo != null)
            {
                sresult = "Comparison : " + Comparison + " Check : " + Version + " actual : " + fileversioninfo.ProductVersion + " ";
                // An unrecognised Comparison matches no case and leaves Result false.
                switch (Comparison)
                {
                    case "EqualTo":
                        if (fileversioninfo.ProductVersion == Version)
                            Result = true;
                        break;
                    case "GreaterThanOrEqualTo":
                        {
                            // verCompare1 is the rule's version and verCompare2 the file's, so
                            // GreaterThanOrEqualTo holds when the file is at least the rule
                            // version.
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
                Result = false;

            if (Result)
                arresult.AppRuleResult.Add(1);
            else
                arresult.AppRuleResult.Add(0);
            Logger.WritePatchLog(patchloggerfile, level, string.Format("FileVersion {0} result : {1}", sresult, Result));
        }
    }
}
