/*
 * Checks whether a file exists under a Windows special folder. It appends 1 or 0 to the shared
 * ARResult.AppRuleResult list and then logs the tested path and the outcome. The XML constructor
 * copies the Csidl and Path attributes, and Compare resolves them each time it runs.
 */
using PatchScanner.Helper;
using System;
using System.Xml;

namespace PatchScanner.BasicApplicability
{
    [Serializable]
    public class FileExists
    {
        public string Csidl { get; set; }
        public string apppath { get; set; }
        public FileExists() { }
        public FileExists(XmlNode xnode)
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
            }
        }
        public FileExists(string csidl, string path, string comparison, string version)
        {
            this.Csidl = csidl;
            this.apppath = path;
        }
        /// <summary>
        /// As in FileVersion, one leading backslash is trimmed so that Path.Combine does not treat
        /// apppath as rooted and drop the special folder.
        /// </summary>
        public void Compare(string patchloggerfile,int level,ref ARResult arresult)
        {
            if (apppath.StartsWith(@"\"))
                apppath = apppath.Substring(1);
            // Csidl must hold an integer, which is cast to Environment.SpecialFolder. A
            // non-numeric value makes Convert.ToInt32 throw here, before anything is added to
            // AppRuleResult.
            string location = System.IO.Path.Combine(Environment.GetFolderPath((Environment.SpecialFolder)Convert.ToInt32(Csidl)), apppath);
            bool Result = System.IO.File.Exists(location);
            // Each call appends exactly one entry: 1 when the file is found and 0 otherwise.
            if (Result)
                arresult.AppRuleResult.Add(1);
            else
                arresult.AppRuleResult.Add(0);
            Logger.WritePatchLog(patchloggerfile, level, string.Format("FileExists at {0} result : {1}", location, Result));
        }

    }
}
