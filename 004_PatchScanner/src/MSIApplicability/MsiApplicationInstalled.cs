/*
 * Decides whether an application named by ProductCode is installed by searching the registry for a
 * key with that name, and adds exactly one 1 or 0 to ARResult.AppRuleResult. GetResult tries the
 * machine Uninstall key, then Active Setup Installed Components, then the Wow6432Node Active Setup
 * key, and stops at the first key that exists. Every lookup is logged with its key path, its found
 * flag and the running result, and an absent ProductCode is treated as satisfied.
 */
using System;
using System.Xml;

namespace PatchScanner.MSIApplicability
{
    [Serializable]
    public class MsiApplicationInstalled
    {
        public string ProductCode { get; set; }
        public string VersionMax { get; set; }
        public string VersionMin { get; set; }
        /// <summary>
        /// Copies ProductCode, VersionMax and VersionMin from matching attributes. Absent
        /// attributes stay null, and others are ignored.
        /// </summary>
        public MsiApplicationInstalled(XmlNode xnode)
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

            // With no ProductCode, 1 is recorded at once, with no registry access and no log line.
            if (ProductCode == null)
            {
                arresult.AppRuleResult.Add(1);
            }
            else
            {
                string hive = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                string testuninstallkeyname = hive + @"\" + this.ProductCode;
                testuninstall = Helper.RegUtil.KeyExist(testuninstallkeyname);
                // resultOstest keeps the OR of all lookups so far and appears only in the log; the
                // appended value follows testuninstall.
                resultOstest |= testuninstall;

                Helper.Logger.WritePatchLog(patchloggerfile, level, string.Format("MSI {0} found : {1} result : {2}", testuninstallkeyname, testuninstall.ToString(), resultOstest.ToString()));

                if (testuninstall)
                {
                    arresult.AppRuleResult.Add(1);
                }
                else
                {
                    // After an Uninstall miss, the ProductCode is tried as an Active Setup
                    // component key, native view first and then Wow6432Node.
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
                        // 0 is recorded only if none of the three keys exists.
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
