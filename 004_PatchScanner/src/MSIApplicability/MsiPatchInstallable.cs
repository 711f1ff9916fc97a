/*
 * Checks for a registry key named after ProductCode under the machine Uninstall key. It appends 1
 * if the key exists and 0 otherwise to ARResult.AppRuleResult, and logs the key path and the
 * outcome. Unlike the application checks, there is no Active Setup fallback and no special case
 * for an absent ProductCode.
 */
using System;
using System.Xml;

namespace PatchScanner.MSIApplicability
{
    [Serializable]
    public class MsiPatchInstallable
    {
        public string ProductCode { get; set; }
        public string VersionMax { get; set; }
        public string VersionMin { get; set; }
        /// <summary>
        /// Copies ProductCode, VersionMax and VersionMin from matching attributes; any that are
        /// absent stay null.
        /// </summary>
        public MsiPatchInstallable(XmlNode xnode)
        {
            foreach (XmlAttribute attr in xnode.Attributes)
            {
                if (attr.LocalName == "ProductCode")
                {
                    this.ProductCode = attr.Value;
                }
                else if (attr.LocalName == "VersionMax")
                {
                    this.VersionMax = attr.Value;
                }
                else if (attr.LocalName == "VersionMin")
                {
                    this.VersionMin = attr.Value;
                }
            }
        }
        public void GetResult(string patchloggerfile,int level,ref Helper.ARResult arresult)
        {
            bool testuninstall = false;
            bool resultOstest = false;
            string hive = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // The key path is the hive, a backslash and ProductCode, so ProductCode must be the
            // exact subkey name under Uninstall.
            string testuninstallkeyname = hive + @"\" + this.ProductCode;
            testuninstall = Helper.RegUtil.KeyExist(testuninstallkeyname);
            resultOstest |= testuninstall;
            Helper.Logger.WritePatchLog(patchloggerfile, level, string.Format("MSI {0} found : {1} result : {2}", testuninstallkeyname, testuninstall.ToString(), resultOstest.ToString()));

            if (testuninstall)
            {
                arresult.AppRuleResult.Add(1);
            }
            else
                arresult.AppRuleResult.Add(0);
        }
    }
}
