/*
 * Holds the running Windows version parts as strings and tests them against the version described
 * by a rule XML node, appending 1 or 0 to the shared ARResult list. The parts must be set through
 * the constructor before Compare, which reads them as the actual values. EqualTo compares each
 * named attribute's text to the matching property. The ordering operators build a Version from the
 * node and a masked Version from the properties that keeps only the parts the node sets. They then
 * compare the two after SysUtility.VersionToInt64.
 */
using System;
using System.Management;
using PatchScanner.Helper;
using System.Xml;


namespace PatchScanner.Helper
{
    [Serializable]
    public class WindowsVersion
    {
        /// <summary>
        /// This is overwritten by each Compare call from the node's Comparison attribute.
        /// </summary>
        public String Comparison { get; set; }
        public String MajorVersion { get; set; }
        public String MinorVersion { get; set; }
        public String BuildNumber { get; set; }
        public String Revision { get; set; }
        public String ServicePackMajor { get; set; }
        public String ServicePackMinor { get; set; }
        /// <summary>
        /// AllSuitesMustBePresent, SuiteMask and ProductType take part only in EqualTo; the
        /// ordering operators ignore them.
        /// </summary>
        public String AllSuitesMustBePresent { get; set; }
        public String SuiteMask { get; set; }
        public String ProductType { get; set; }

        public String WindowsLanguage { get; set; }

        /// <summary>
        /// Leaves every part null. Under EqualTo a null part fails against any attribute that names
        /// it, and under the ordering operators Convert.ToInt32 reads it as 0.
        /// </summary>
        public WindowsVersion() { }


        public WindowsVersion(String majorVersion, String minorVersion, String buildNumber, String revision, String servicePackMajor, String servicePackMinor, String allSuitesMustBePresent, String suiteMask, String productType)
        {          
            this.MajorVersion = majorVersion;
            this.MinorVersion = minorVersion;
            this.BuildNumber = buildNumber;
            this.Revision = revision;
            this.ServicePackMajor = servicePackMajor;
            this.ServicePackMinor = servicePackMinor;
            this.AllSuitesMustBePresent = allSuitesMustBePresent;
            this.SuiteMask = suiteMask;
            this.ProductType = productType;           
        }               
        
        /// <summary>
        /// Every handled operator appends exactly one entry. An unknown operator only logs a rule
        /// error and appends none, and a missing Comparison attribute appends 0.
        /// </summary>
        public void Compare(String patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
        {
            // Starting true lets EqualTo pass unless some attribute present on the node differs.
            Boolean result = true;
            if (xnode.Attributes["Comparison"] != null)
            {
                String log = string.Empty;
                Comparison = xnode.Attributes["Comparison"].Value;
                log += "Comparison : " + Comparison;
                switch (Comparison)
                {
                    case "EqualTo":
                        // Only attributes present on the node are checked, and each is an exact
                        // string test, so an XML MajorVersion of "06" fails against an actual "6".
                        // A node carrying only Comparison="EqualTo" therefore passes.
                        foreach (XmlAttribute attrib in xnode.Attributes)
                        {
                            if (attrib.LocalName == "MajorVersion")
                            {
                                log += " MajorVersion Check : " + attrib.Value + " actual : " + MajorVersion + " ";
                                if (MajorVersion != attrib.Value)
                                {
                                    result = false;
                                }
                            }
                            else if (attrib.LocalName == "MinorVersion")
                            {
                                log += " MinorVersion Check : " + attrib.Value + " actual : " + MinorVersion + " ";
                                if (MinorVersion != attrib.Value)
                                {
                                    result = false;
                                }
                            }
                            else if (attrib.LocalName == "BuildNumber")
                            {
                                log += " BuildNumber Check : " + attrib.Value + " actual : " + BuildNumber + " ";
                                if (BuildNumber != attrib.Value)
                                {
                                    result = false;
                                }
                            }
                            else if (attrib.LocalName == "Revision")
                            {
                                log += " Revision Check : " + attrib.Value + " actual : " + Revision + " ";
                                if (Revision != attrib.Value)
                                {
                                    result = false;
                                }
                            }
                            else if (attrib.LocalName == "ServicePackMajor")
                            {
                                log += " ServicePackMajor Check : " + attrib.Value + " actual : " + ServicePackMajor + " ";
                                if (ServicePackMajor != attrib.Value)
                                {
                                    result = false;
                                }
                            }
                            else if (attrib.LocalName == "ServicePackMinor")
                            {
                                log += " ServicePackMinor Check : " + attrib.Value + " actual : " + ServicePackMinor + " ";
                                if (ServicePackMinor != attrib.Value)
                                {
                                    result = false;
                                }
                            }
                            else if (attrib.LocalName == "AllSuitesMustBePresent")
                            {
                                log += " AllSuitesMustBePresent Check : " + attrib.Value + " actual : " + AllSuitesMustBePresent + " ";
                                if (AllSuitesMustBePresent != attrib.Value)
                                {
                                    result = false;
                                }
                            }
                            else if (attrib.LocalName == "SuiteMask")
                            {
                                log += " SuiteMask Check : " + attrib.Value + " actual : " + SuiteMask + " ";
                                if (SuiteMask != attrib.Value)
                                {
                                    result = false;
                                }
                            }
                            else if (attrib.LocalName == "ProductType")
                            {
                                log += " ProductType Check : " + attrib.Value + " actual : " + ProductType + " ";
                                if (ProductType != attrib.Value)
                                {
                                    result = false;
                                }
                            }
                        }

                        if (result) arresult.AppRuleResult.Add(1);
                        else arresult.AppRuleResult.Add(0);
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("WindowsVersion {0} result : {1}", log, result));                        
                        break;

                    case "GreaterThanOrEqualTo":
                        // Each ordering case resets result to false because it started true for
                        // the EqualTo path.
                        result = false;
                        // Worked case: XML MajorVersion 10 and BuildNumber 19041 against system
                        // parts 10, 0, 19045, 0 give XML 10.0.19041 and masked system 10.0.19045.
                        // The system revision is dropped because the XML revision is -1.
                        Version vxmlge = GetVersionFromXNode(xnode);
                        // Both sides pass through VersionToInt64, so the ordering tests compare
                        // two Int64 values rather than the Version objects.
                        Int64 valueInt64ge = SysUtility.VersionToInt64(vxmlge);
                        Version vsysge = GetMaskedSystemVersion(vxmlge);
                        Int64 realInt64ge = SysUtility.VersionToInt64(vsysge);
                        if (realInt64ge >= valueInt64ge) result = true;
                        if (result) arresult.AppRuleResult.Add(1);
                        else arresult.AppRuleResult.Add(0);
                        // The log shows the XML Version and the masked system Version, not the raw
                        // property texts, so a part dropped by masking does not appear in it.
                        log += string.Format(" Check : {0} actual : {1} ", vxmlge, vsysge);
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("WindowsVersion {0} result : {1}", log, result));                        
                        break;
                    case "GreaterThan":
                        result = false;
                        // GreaterThan is strict, so a masked system version equal to the XML
                        // version fails here but passes GreaterThanOrEqualTo.
                        Version vxmlgt = GetVersionFromXNode(xnode);
                        Int64 valueInt64gt = SysUtility.VersionToInt64(vxmlgt);
                        Version vsysgt = GetMaskedSystemVersion(vxmlgt);
                        Int64 realInt64gt = SysUtility.VersionToInt64(vsysgt);
                        if (realInt64gt > valueInt64gt) result = true;
                        if (result) arresult.AppRuleResult.Add(1);
                        else arresult.AppRuleResult.Add(0);
                        log += string.Format(" Check : {0} actual : {1} ", vxmlgt, vsysgt);
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("WindowsVersion {0} result : {1}", log, result));                        
                        break;
                    case "LessThanOrEqualTo":
                        result = false;
                        Version vxmlle = GetVersionFromXNode(xnode);
                        Int64 valueInt64le = SysUtility.VersionToInt64(vxmlle);
                        Version vsysle = GetMaskedSystemVersion(vxmlle);
                        Int64 realInt64le = SysUtility.VersionToInt64(vsysle);
                        if (realInt64le <= valueInt64le) result = true;
                        if (result) arresult.AppRuleResult.Add(1);
                        else arresult.AppRuleResult.Add(0);
                        log += string.Format(" Check : {0} actual : {1} ", vxmlle, vsysle);
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("WindowsVersion {0} result : {1}", log, result));                        
                        break;
                    case "LessThan":
                        result = false;

                        // A conversion error in GetVersionFromXNode or GetMaskedSystemVersion is
                        // not caught here, so Compare exits before any entry is appended.
                        Version vxmllt = GetVersionFromXNode(xnode);
                        Int64 valueInt64lt = SysUtility.VersionToInt64(vxmllt);

                        Version vsyslt = GetMaskedSystemVersion(vxmllt);

                        Int64 realInt64lt = SysUtility.VersionToInt64(vsyslt);
                        if (realInt64lt < valueInt64lt) result = true;
                        if (result) arresult.AppRuleResult.Add(1);
                        else arresult.AppRuleResult.Add(0); 
                        log += string.Format(" Check : {0} actual : {1} ", vxmllt, vsyslt);
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("WindowsVersion {0} result : {1}", log, result));
                        break;
                    default:
                        Logger.WriteBARLog("WindowsVersion Comparison " + Comparison + " not found file " + System.IO.Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
                        break;
                }              
            }
            else
            {
                arresult.AppRuleResult.Add(0);
            }            
        }
        private Version GetVersionFromXNode(XmlNode xnode)
        {
            Version result = new Version("1.0");
            int major = 0;
            int minor = 0;
            int build = 0;
            int revision = 0;
            foreach (XmlAttribute attrib in xnode.Attributes)
            {
                if (attrib.LocalName == "MajorVersion")
                    major = Convert.ToInt32(attrib.Value);
                else if (attrib.LocalName == "MinorVersion")
                    minor = Convert.ToInt32(attrib.Value);
                else if (attrib.LocalName == "BuildNumber")
                    build = Convert.ToInt32(attrib.Value);
                else if (attrib.LocalName == "Revision")
                    revision = Convert.ToInt32(attrib.Value);
            }
            result = new Version(major, minor);
            if (build > 0) result = new Version(major, minor, build);
            if (revision > 0) result = new Version(major, minor, build, revision);

            return result;
        }

        /// <summary>
        /// Applies the same part-dropping rule as GetVersionFromXNode to the given numbers, so (6,
        /// 1, 0, 0) yields 6.1. A negative major or minor makes the Version constructor throw.
        /// </summary>
        private Version GetVersion(int major, int minor, int build, int revision)
        {
            Version result = new Version("1.0");                    
            result = new Version(major, minor);
            if (build > 0) result = new Version(major, minor, build);
            if (revision > 0) result = new Version(major, minor, build, revision);                    

            return result;
        }

        /// <summary>
        /// Builds the full system Version from the properties with no masking. A null part reads as
        /// 0, so an instance with every part null yields 0.0.
        /// </summary>
        private Version GetSystemVersion()
        {
            int major = Convert.ToInt32(MajorVersion);
            int minor = Convert.ToInt32(MinorVersion);
            int build = Convert.ToInt32(BuildNumber);
            int revision = Convert.ToInt32(Revision);

            Version result = new Version(major, minor);
            if (build > 0) result = new Version(major, minor, build);
            if (revision > 0) result = new Version(major, minor, build, revision);

            return result;
        }

        
        /// <summary>
        /// The system minor is always used, since an XML minor of 0 is a real part. Each other
        /// system part is used only where the matching XML part is above 0; otherwise the XML's own
        /// part is used. Example: XML 6.1 and system 10.0.19045 give 10.0.
        /// Convert.ToInt32 turns a null property into 0 and throws on non-numeric text.
        /// </summary>
        private Version GetMaskedSystemVersion(Version xmlversion)
        {         
            int major =  xmlversion.Major > 0? Convert.ToInt32(MajorVersion) : xmlversion.Major;
            int minor =  Convert.ToInt32(MinorVersion);
            int build = xmlversion.Build > 0? Convert.ToInt32(BuildNumber) : xmlversion.Build;
            int revision = xmlversion.Revision > 0? Convert.ToInt32(Revision) : xmlversion.Revision;

            Version result = new Version(major, minor);
            if (build > 0) result = new Version(major, minor, build);
            if (revision > 0) result = new Version(major, minor, build, revision);

            return result;
        }
        
    }
    
}
