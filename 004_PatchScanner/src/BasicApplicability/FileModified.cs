/*
 * Compares a file's last-write time, read in UTC, with a timestamp from the rule XML and appends 1
 * or 0 to ARResult.AppRuleResult. The XML constructor copies Csidl, Path, Comparison and Modified
 * and parses Modified once into dtmodified. Compare joins the special folder and path, reads
 * FileInfo.LastWriteTimeUtc and applies the named comparison. A missing file, an empty Modified or
 * an unknown Comparison each give 0, and every outcome is logged.
 */
using PatchScanner.Helper;
using System;
using System.IO;
using System.Xml;

namespace PatchScanner.BasicApplicability
{
    [Serializable]
    public class FileModified
    {
        public string Csidl { get; set; }
        public string apppath { get; set; }
        public string Modified { get; set; }
        public string Comparison { get; set; }
        /// <summary>
        /// Modified converted to UTC, so it can be compared directly with LastWriteTimeUtc.
        /// </summary>
        private DateTime dtmodified;
        public FileModified() { }
        public FileModified(XmlNode xnode)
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
                else if (attr.LocalName == "Comparison")
                {
                    this.Comparison = attr.Value;
                }
                else if (attr.LocalName == "Modified")
                {
                    this.Modified = attr.Value;
                }
            }
            // DateTimeOffset.Parse applies any offset written in the string and assumes the local
            // offset when none is given. An absent or unparseable Modified makes this constructor
            // throw.
            dtmodified = System.DateTimeOffset.Parse(this.Modified).UtcDateTime;
        }

        public void Compare(string patchloggerfile,int level,ref ARResult arresult)
        {
            bool Result = false;
            string sresult=string.Empty;
            if (!string.IsNullOrEmpty(this.Modified))
            {
                // One leading backslash is trimmed so that Path.Combine keeps the special folder.
                if (apppath.StartsWith(@"\"))
                    apppath = apppath.Substring(1);
                string path = System.IO.Path.Combine(Environment.GetFolderPath((Environment.SpecialFolder)Convert.ToInt32(Csidl)), apppath);
                if (File.Exists(path))
                {
                    FileInfo file = new FileInfo(path);
                    DateTime local = file.LastWriteTimeUtc;
                    sresult = string.Format("Comparison : {0} Check : {1} actual : {2}",Comparison,dtmodified,local);

                    // The file's time is on the left, so GreaterThan means the file was written
                    // after the rule's timestamp. EqualTo needs an exact tick match, so a file
                    // that differs by a fraction of a second gives 0.
                    switch (Comparison)
                    {
                        case "EqualTo":
                            if (local == dtmodified) Result = true;
                            break;
                        case "GreaterThanOrEqualTo":
                            if (local >= dtmodified) Result = true;
                            break;
                        case "GreaterThan":
                            if (local > dtmodified) Result = true;
                            break;
                        case "LessThanOrEqualTo":
                            if (local <= dtmodified) Result = true;
                            break;
                        case "LessThan":
                            if (local < dtmodified) Result = true;
                            break;

                    }
                }
                else 
                {
                    sresult = "File NotExist at " + path;
                    Result=false;
                }
            }
            else Result = false;

            if (Result)
                arresult.AppRuleResult.Add(1);
            else
                arresult.AppRuleResult.Add(0);
            Logger.WritePatchLog(patchloggerfile, level, string.Format("FileModified {0} result : {1}", sresult, Result));

        }
    }
}
