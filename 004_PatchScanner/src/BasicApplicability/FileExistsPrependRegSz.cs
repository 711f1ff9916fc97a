/*
 * Checks for a file whose folder comes from a registry string value instead of a special folder,
 * appends 1 or 0 to ARResult.AppRuleResult, and logs the path. The XML constructor reads Key,
 * Subkey, Value and Path and reads the registry value into pathInReg right away. Compare only
 * joins and tests, so registry changes made after construction are not seen.
 */
using PatchScanner.Helper;
using System;
using System.Xml;

namespace PatchScanner.BasicApplicability
{
    [Serializable]
    public class FileExistsPrependRegSz
    {
        public string Key { get; set; }
        public string Subkey { get; set; }
        public string Value { get; set; }
        public string apppath { get; set; }
        /// <summary>
        /// Holds the folder read from the registry during XML construction; the parameterless
        /// constructor never reads it.
        /// </summary>
        private string pathInReg=string.Empty;
        public FileExistsPrependRegSz() { }
        public FileExistsPrependRegSz(XmlNode xnode)
        {
            foreach (XmlAttribute attr in xnode.Attributes)
            {
                if (attr.LocalName == "Key")
                {
                    this.Key = attr.Value;
                }
                else if (attr.LocalName == "Subkey")
                {
                    this.Subkey = attr.Value;
                }
                else if (attr.LocalName == "Value")
                {
                    this.Value = attr.Value;
                }
                else if (attr.LocalName == "Path")
                {
                    this.apppath = attr.Value;
                }
            }

            pathInReg = System.Convert.ToString(RegUtil.GetRegValue(Key + @"\" + Subkey, Value));
        }
        public void Compare(string patchloggerfile,int level, ref ARResult arresult)
        {
            // One leading backslash is trimmed so that Path.Combine keeps the registry folder.
            if (apppath.StartsWith(@"\"))
                apppath = apppath.Substring(1);
            // For example, a pathInReg of C:\App with a Path of \bin\x.dll gives C:\App\bin\x.dll.
            // Compare trims apppath in place, so later calls see the already-trimmed path.
            string location = System.IO.Path.Combine(pathInReg, apppath);
            bool Result = System.IO.File.Exists(location);
            if (Result)
                arresult.AppRuleResult.Add(1);
            else
                arresult.AppRuleResult.Add(0);

            Logger.WritePatchLog(patchloggerfile, level, string.Format("FileExistsPrependRegSz at {0} result : {1}", location, Result));
        }

    }
}
