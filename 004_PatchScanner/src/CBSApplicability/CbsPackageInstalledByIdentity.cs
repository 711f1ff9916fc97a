/*
 * Tests whether a servicing package, named by its PackageIdentity attribute, is recorded as
 * installed under the Component Based Servicing registry key. It appends 1 or 0 to
 * ARResult.AppRuleResult and writes no log.
 */
using PatchScanner.Helper;
using System;
using System.Xml;

namespace PatchScanner.CBSApplicability
{
    [Serializable]
    public class CbsPackageInstalledByIdentity
    {
        public string PackageIdentity { get; set; }

        public CbsPackageInstalledByIdentity() { }

        public CbsPackageInstalledByIdentity(XmlNode xnode)
        {
            foreach (XmlAttribute attr in xnode.Attributes)
            {
                if (attr.LocalName == "PackageIdentity")
                {
                    this.PackageIdentity = attr.Value;
                }
            }
        }

        public void GetResult(ref ARResult arresult)
        {
            object curstate = RegUtil.GetRegValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages\" + this.PackageIdentity, "CurrentState");
            bool Result = IsInstalled(curstate);
            if (Result)
                arresult.AppRuleResult.Add(1);
            else
                arresult.AppRuleResult.Add(0);
        }
        private bool IsInstalled(object curstate)
        {
            // Only CurrentState values 112 and 80 count as installed. A null value converts to 0,
            // and any other number gives false.
            int state = Convert.ToInt32(curstate);
            return state == 112 || state == 80;
        }

    }
}
