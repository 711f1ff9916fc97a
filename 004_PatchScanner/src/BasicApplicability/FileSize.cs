/*
 * Compares a file's length in bytes with a size from the rule XML and appends 1 or 0 to
 * ARResult.AppRuleResult. The XML constructor copies Csidl, Path, Comparison and Size and strips
 * one leading and one trailing backslash from Path. Compare joins the special folder and path,
 * reads FileInfo.Length and applies the named comparison. A missing file, an empty Size or an
 * unknown Comparison each give 0.
 */
using PatchScanner.Helper;
using System;
using System.Xml;

namespace PatchScanner.BasicApplicability
{
    [Serializable]
    public class FileSize
    {
        public string Csidl { get; set; }
        public string apppath { get; set; }
        public string Size { get; set; }
        public string Comparison { get; set; }
        public FileSize() { }
        public FileSize(XmlNode xnode)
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
                else if (attr.LocalName == "Size")
                {
                    this.Size = attr.Value;
                }
            }
            // Any exception in this block, such as a non-numeric Csidl or an absent Path, is
            // written to Patchscan.log and swallowed. If it happens before the trim, apppath stays
            // untrimmed.
            try
            {
                string appfolder = Environment.GetFolderPath((Environment.SpecialFolder)(Convert.ToInt32(Csidl)));
                if (apppath.StartsWith(@"\"))
                    apppath = apppath.Substring(1);
                // A trailing backslash is removed as well, so a rule path like \App\data.bin\
                // becomes App\data.bin before Path.Combine.
                if (apppath.EndsWith(@"\"))
                    apppath = apppath.Substring(0, apppath.Length - 1);
            }
            catch(Exception ex)
            {
                Helper.Logger.WritePatchLog("Patchscan.log",1, "Error occured in FileSize (ignored, execution continues) : "+ex.Message);
            }
        }

        public void Compare(string patchloggerfile,int level,ref ARResult arresult)
        {
            bool Result = false;
            string sresult=string.Empty;
            if (!string.IsNullOrEmpty(Size))
            {
                // Csidl is converted again here outside any try, so a bad value that was only
                // logged in the constructor throws from Compare.
                string path = System.IO.Path.Combine(Environment.GetFolderPath((Environment.SpecialFolder)Convert.ToInt32(Csidl)), apppath);
                if (System.IO.File.Exists(path))
                {
                    System.IO.FileInfo file = new System.IO.FileInfo(path);
                    Int64 fsize = file.Length;
                    sresult = string.Format("Comparison : {0} Check : {1} actual : {2}",Comparison,Size,fsize);

                    // Size is parsed with Convert.ToInt64 only inside the chosen case. For
                    // example, Size 1024, a 2048-byte file and GreaterThan give 1. A non-numeric
                    // Size throws FormatException.
                    switch (Comparison)
                    {
                        case "EqualTo":
                            if (fsize == Convert.ToInt64(Size)) Result = true;
                            break;
                        case "GreaterThan":
                            if (fsize > Convert.ToInt64(Size)) Result = true;
                            break;
                        case "GreaterThanOrEqualTo":
                            if (fsize >= Convert.ToInt64(Size)) Result = true;
                            break;
                        case "LessThanOrEqualTo":
                            if (fsize <= Convert.ToInt64(Size)) Result = true;
                            break;
                        case "LessThan":
                            if (fsize < Convert.ToInt64(Size)) Result = true;
                            break;

                    }
                }
                else
                {
                    sresult = "File NotExist at " + path;
                    Result = false;
                }
            }
            else Result = false;

            if (Result)
                arresult.AppRuleResult.Add(1);
            else
                arresult.AppRuleResult.Add(0);
            Logger.WritePatchLog(patchloggerfile, level, string.Format("FileSize {0} result : {1}", sresult, Result));
        }
    }
}
