/*
 * Checks one registry string value against an expected text from a rule XML node and records the
 * outcome as a 1 or 0 in the shared ARResult list. The XML constructor fills the fields from
 * attributes. Compare then reads the live value stored under the name Value at the path
 * Key\Subkey. It matches that value against Data without regard to case, using the Comparison
 * attribute read again from the node it is given. The entry appended to AppRuleResult is the only
 * output apart from log lines.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using PatchScanner.Helper;
using System.Xml;

namespace PatchScanner.Helper
{
    [Serializable()]
    public class RegExpandSz
    {
        public String Comparison { get; set; }
        public String MyProperty { get; set; }

        public String Data { get; set; }

        public String Key { get; set; }

        public Boolean RegType32 { get; set; }

        public String Subkey { get; set; }

        public String Value { get; set; }

        public String RegData { get; set; }

        public RegExpandSz() { }

        public RegExpandSz(Boolean regtype32, String key, String subkey, String value, String data)
        {
            this.RegType32 = regtype32;
            this.Key = key;
            this.Subkey = subkey;
            this.Value = value;
            this.Data = data;
        }

        /// <summary>
        /// Unknown attribute names are ignored. A RegType32 attribute that is not "True" or "False"
        /// in some letter case makes Convert.ToBoolean throw FormatException.
        /// </summary>
        public RegExpandSz(XmlNode xnode)
        {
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
                else if (attrib.LocalName == "MyProperty")
                    MyProperty = attrib.Value;
            }
        }

        public void Compare(String patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
        {
            // Convert.ToString turns a null registry result into an empty string, so a missing
            // value is compared as "".
            String realvalue = Convert.ToString(RegUtil.GetRegValue(Key + "\\" + Subkey, Value));
            Boolean result = false;
            if (xnode.Attributes["Comparison"] != null)
            {
                Comparison = xnode.Attributes["Comparison"].Value;
                String log = "Comparison : " + Comparison + " Check : " + Data + " actual : " + realvalue + " ";
                switch (Comparison)
                {
                    case "EqualTo":
                        // EqualTo ignores only letter case, so spaces still count: an actual "ABC
                        // " differs from Data "abc".
                        result = realvalue.ToUpperInvariant().Equals(Data.ToUpperInvariant());
                        if (result) arresult.AppRuleResult.Add(1);
                        else arresult.AppRuleResult.Add(0);
                        break;
                    case "Contains":
                        // This is a substring test after upper-casing both sides, so Data "ab"
                        // matches an actual value of "xABy".
                        result = realvalue.ToUpperInvariant().Contains(Data.ToUpperInvariant());
                        if (result)
                        {
                            arresult.AppRuleResult.Add(1);
                        }
                        else
                        {
                            arresult.AppRuleResult.Add(0);
                        }                        
                        break;
                    // An unknown comparison writes a rule error and appends no entry, so this rule
                    // leaves no mark in AppRuleResult.
                    default:
                        Logger.WriteBARLog("RegExpandSz Comparison " + Comparison + " not found file " + System.IO.Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
                        break;
                }
                // This line is written for every case, including an unknown comparison, where
                // result is still false.
                Logger.WritePatchLog(patchloggerfile, level, string.Format("RegExpandSz {0} result : {1}", log, result));
            }
            else
            {
                // Without a Comparison attribute the check fails outright and no patch log line is
                // written.
                arresult.AppRuleResult.Add(0);
            }            
        }
    }
}
