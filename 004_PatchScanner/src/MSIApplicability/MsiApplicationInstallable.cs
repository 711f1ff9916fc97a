/*
 * Decides whether an application identified by ProductCode is present by looking for a registry
 * key named after it, and appends exactly one 1 or 0 to ARResult.AppRuleResult. GetResult checks
 * three places in order: the machine Uninstall key, then Active Setup Installed Components, then
 * its Wow6432Node counterpart. It stops at the first key that exists. Each lookup is logged with
 * the key path, whether it was found and the running result, and a rule without a ProductCode
 * counts as satisfied.
 */
using System;
using System.Xml;

namespace PatchScanner.MSIApplicability
{
    [Serializable]
    public class MsiApplicationInstallable
    {
        public string ProductCode { get; set; }
        public string VersionMax { get; set; }
        public string VersionMin { get; set; }
        /// <summary>
        /// Copies ProductCode, VersionMax and VersionMin from the node. Other attributes are
        /// ignored, and any that are absent stay null.
        /// </summary>
        public MsiApplicationInstallable(XmlNode xnode)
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

            // A null ProductCode means the attribute was absent, and records 1 without any
            // registry lookup or log entry.
            if (ProductCode == null)
            {
                arresult.AppRuleResult.Add(1);
            }
            else
            {
                string hive = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                string testuninstallkeyname = hive + @"\" + this.ProductCode;
                testuninstall = Helper.RegUtil.KeyExist(testuninstallkeyname);
                // resultOstest ORs every lookup made so far and is only logged; the value appended
                // comes from testuninstall.
                resultOstest |= testuninstall;

                Helper.Logger.WritePatchLog(patchloggerfile,level, string.Format("MSI {0} found : {1} result : {2}", testuninstallkeyname, testuninstall.ToString(), resultOstest.ToString()));
                if (testuninstall)
                {
                    arresult.AppRuleResult.Add(1);
                }
                else
                {
                    // On a miss, the same ProductCode is looked up as an Active Setup component,
                    // first in the native view and then under Wow6432Node below.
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
}
