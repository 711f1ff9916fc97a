/*
 * Decides whether a product named by ProductCode is installed by looking for a registry key with
 * that name, and appends exactly one 1 or 0 to ARResult.AppRuleResult. It tries the machine
 * Uninstall key, then Active Setup Installed Components, then the Wow6432Node Active Setup key,
 * and stops at the first hit. Each lookup is logged. Unlike the application checks, a null
 * ProductCode is not treated as satisfied but is looked up like any other value.
 */
using System;
using System.Xml;

namespace PatchScanner.MSIApplicability
{
    [Serializable]
    public class MsiProductInstalled
    {
        public string ProductCode { get; set; }
        public string VersionMax { get; set; }
        public string VersionMin { get; set; }
        /// <summary>
        /// Copies ProductCode, VersionMax and VersionMin from matching attributes; any that are
        /// absent stay null.
        /// </summary>
        public MsiProductInstalled(XmlNode xnode)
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
            // exact subkey name.
            string testuninstallkeyname = hive + @"\" + this.ProductCode;
            testuninstall = Helper.RegUtil.KeyExist(testuninstallkeyname);
            // resultOstest ORs the lookups made so far and is used only in the log line;
            // testuninstall decides what is appended.
            resultOstest |= testuninstall;
            Helper.Logger.WritePatchLog(patchloggerfile, level, string.Format("MSI {0} found : {1} result : {2}", testuninstallkeyname, testuninstall.ToString(), resultOstest.ToString()));
            if (testuninstall)
            {
                arresult.AppRuleResult.Add(1);
            }
            else
            {
                // After an Uninstall miss, the same name is tried as an Active Setup component,
                // native view first and then Wow6432Node.
                hive = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Active Setup\Installed Components";
                testuninstallkeyname = hive + @"\" + this.ProductCode;
                testuninstall = Helper.RegUtil.KeyExist(testuninstallkeyname);
                resultOstest |= testuninstall;
                Helper.Logger.WritePatchLog(patchloggerfile, level, string.Format("MSI {0} found : {1} result : {2}", testuninstallkeyname, testuninstall.ToString(), resultOstest.ToString()));
                if (testuninstall)
                {
                    // check if application uninstall key exist in ACTIVE SETUP perspective
                    arresult.AppRuleResult.Add(1);
                }
                else
                {
                    hive = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Active Setup\Installed Components";
                    testuninstallkeyname = hive + @"\" + this.ProductCode;
                    testuninstall = Helper.RegUtil.KeyExist(testuninstallkeyname);
                    resultOstest |= testuninstall;
                    Helper.Logger.WritePatchLog(patchloggerfile, level, string.Format("MSI {0} found : {1} result : {2}", testuninstallkeyname, testuninstall.ToString(), resultOstest.ToString()));
                    // 0 is appended only when all three keys are missing.
                    if (testuninstall)
                    {
                        // check if application uninstall key exist in ACTIVE SETUP perspective
                        arresult.AppRuleResult.Add(1);
                    }
                    else
                        arresult.AppRuleResult.Add(0);
                }
            }
        }
    }
}
