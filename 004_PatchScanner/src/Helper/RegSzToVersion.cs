/*
 * Checks a registry string that holds a version number against a version from a rule XML node and
 * appends 1 or 0 to the shared ARResult list. After the XML constructor fills the fields from
 * attributes, Compare reads the live value stored under the name Value at Key\Subkey. It turns
 * both that value and Data into Int64 through SysUtility.VersionToInt64 and applies the operator
 * named by the node's Comparison attribute. The ordering operators work on these converted
 * numbers, not on the strings; the text forms appear only in the log line.
 */
using System;
using Microsoft.Win32;
using PatchScanner.Helper;
using System.Xml;

namespace PatchScanner.Helper
{
    [Serializable()]
    public class RegSzToVersion
        {
        public String Comparison { get; set; }
         public String MyProperty { get; set; }

        public String Data { get; set; }

        public String Key { get; set; }

        public Boolean RegType32 { get; set; }

        public String Subkey { get; set; }

        public String Value { get; set; }

         public String RegData { get; set; }

         public RegSzToVersion() { }

         public RegSzToVersion(Boolean regtype32, String key, String subkey, String value, String data)
         {
             this.RegType32 = regtype32;
             this.Key = key;
             this.Subkey = subkey;
             this.Value = value;
             this.Data = data;
         }

         public RegSzToVersion(XmlNode xnode)
         {
             // Unknown attribute names are skipped. RegType32 must parse as a Boolean, or the
             // constructor throws.
             foreach (XmlAttribute attrib in xnode.Attributes)
             {
                 if (attrib.LocalName == "Comparison")
                     Comparison = attrib.Value;
                 else if (attrib.LocalName == "RegType32")
                     RegType32 = Convert.ToBoolean(attrib.Value);
                 else if (attrib.LocalName == "Key")
                     Key = attrib.Value;
                 else if (attrib.LocalName == "Subkey")
                     Subkey = attrib.Value;
                 else if (attrib.LocalName == "Value")
                     Value = attrib.Value;
                 else if (attrib.LocalName == "Data")
                     Data = attrib.Value;                
             }
         }

        public void Compare(String patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
        {
            // A missing registry value becomes an empty string here and is caught by the empty
            // check below.
            String realvalue = Convert.ToString(RegUtil.GetRegValue(Key + "\\" + Subkey, Value));
            Boolean result = false;
            // The operator is taken from the node passed to Compare, overwriting whatever the
            // constructor stored.
            if (xnode.Attributes["Comparison"] != null)
            {
                Comparison = xnode.Attributes["Comparison"].Value;

                String log = "Comparison : " + Comparison + " Check : " + Data + " actual : " + realvalue + " ";

                // An empty or missing registry value fails every operator and skips the patch log
                // line, so VersionToInt64 is never given an empty actual value.
                if (string.IsNullOrEmpty(realvalue))
                {
                    arresult.AppRuleResult.Add(0);
                }
                else
                {
                    switch (Comparison)
                    {
                        case "EqualTo":
                            // EqualTo compares the converted numbers, so two texts that
                            // VersionToInt64 maps to the same value count as equal even if they
                            // differ as strings.
                            result = SysUtility.VersionToInt64(realvalue) == SysUtility.VersionToInt64(Data);
                            if (result) arresult.AppRuleResult.Add(1);
                            else arresult.AppRuleResult.Add(0);
                            break;
                        case "GreaterThanOrEqualTo":
                            // In the four ordering cases result starts false and is set true only
                            // when the operator holds, so the appended entry matches the logged
                            // result.
                            Int64 valueGe = SysUtility.VersionToInt64(Data);
                            Int64 realGe = SysUtility.VersionToInt64(realvalue);
                            if (realGe >= valueGe) result = true;
                            if (result) arresult.AppRuleResult.Add(1);
                            else arresult.AppRuleResult.Add(0);
                            break;
                        case "GreaterThan":
                            Int64 valueGt = SysUtility.VersionToInt64(Data);
                            Int64 realGt = SysUtility.VersionToInt64(realvalue);
                            if (realGt > valueGt) result = true;
                            if (result) arresult.AppRuleResult.Add(1);
                            else arresult.AppRuleResult.Add(0);
                            break;
                        case "LessThanOrEqualTo":
                            Int64 valueLe = SysUtility.VersionToInt64(Data);
                            Int64 realLe = SysUtility.VersionToInt64(realvalue);
                            if (realLe <= valueLe) result = true;
                            if (result) arresult.AppRuleResult.Add(1);
                            else arresult.AppRuleResult.Add(0);
                            break;
                        case "LessThan":
                            Int64 valueLt = SysUtility.VersionToInt64(Data);
                            Int64 realLt = SysUtility.VersionToInt64(realvalue);
                            if (realLt < valueLt) result = true;
                            if (result) arresult.AppRuleResult.Add(1);
                            else arresult.AppRuleResult.Add(0);
                            break;
                        // An unknown operator is logged as a rule error and appends no entry. The
                        // patch log line below still records it with result false.
                        default:
                            Logger.WriteBARLog("RegSzToVersion Comparison " + Comparison + " not found file " + System.IO.Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
                            break;
                    }
                    Logger.WritePatchLog(patchloggerfile, level, string.Format("RegSzToVersion {0} result : {1}", log, result));
                }
            }
            else
            {
                // Without a Comparison attribute the rule fails, even though the registry was
                // already read above.
                arresult.AppRuleResult.Add(0);
            }            
        }

    }
}
