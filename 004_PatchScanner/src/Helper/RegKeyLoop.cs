/*
 * Evaluates a group of child registry checks against one registry key path and folds their results
 * into entries of the shared ARResult list. The XML constructor reads the attributes and builds
 * HKEY_LOOP_TARGET from Key and Subkey. Compare then walks the given node's children. Each RegSz
 * child runs RegSz.IteratingCompare into its own ARResult, and that list is reduced to a single 1
 * or 0 according to TrueIf.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using PatchScanner.Helper;
using System.Xml;

namespace PatchScanner.Helper
{
    [Serializable()]
    public class RegKeyLoop
    {
        public String Comparison { get; set; }
        public String MyProperty { get; set; }

        public String Data { get; set; }

        public String Key { get; set; }

        public Boolean RegType32 { get; set; }

        public String Subkey { get; set; }

        public String Value { get; set; }

        public String RegData { get; set; }

        public String TrueIf { get; set; }

        public String HKEY_LOOP_TARGET { get; set; }

        public RegKeyLoop() { }

        public RegKeyLoop(Boolean regtype32, String key, String subkey, String value, String data)
        {
            this.RegType32 = regtype32;
            this.Key = key;
            this.Subkey = subkey;
            this.Value = value;
            this.Data = data;
        }

        public RegKeyLoop(XmlNode xnode)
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
                else if (attrib.LocalName == "TrueIf")
                    TrueIf = attrib.Value;
            }
            // One trailing backslash is dropped, so Key "HKLM" with an empty or missing Subkey
            // gives "HKLM" rather than "HKLM\", and Subkey "Software\" gives "HKLM\Software".
            HKEY_LOOP_TARGET = Key + "\\" + Subkey;
            if (HKEY_LOOP_TARGET.EndsWith("\\"))
                HKEY_LOOP_TARGET = HKEY_LOOP_TARGET.Substring(0, HKEY_LOOP_TARGET.Length - 1);
        }

        public void Compare(String patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
        {
            foreach (XmlNode node in xnode.ChildNodes)
            {
                switch (node.LocalName)
                {
                    case "RegSz":
                        RegSz regsz = new RegSz(node);
                        // A child whose Key is the literal text HKEY_LOOP_TARGET is pointed at
                        // this loop's path; other keys are used as written.
                        if (regsz.Key == "HKEY_LOOP_TARGET")
                           regsz.Key = HKEY_LOOP_TARGET;

                        // A fresh result list per child keeps that child's entries out of
                        // arresult; only the reduced 1 or 0 is added to it.
                        ARResult iterateResult = new ARResult();

                        regsz.IteratingCompare(patchloggerfile, level, node, ref iterateResult);

                        // Only "Any" is handled, so any other or missing TrueIf appends nothing
                        // for this child.
                        switch (TrueIf)
                        {
                            case "Any": // 조건하나라도 맞는 값이 있으면 만족(OR)
                                Boolean anyTrue = iterateResult.AppRuleResult.FindAll(oe => oe == 1).Any();
                                if (anyTrue) arresult.AppRuleResult.Add(1);
                                else arresult.AppRuleResult.Add(0);
                                break;
                        }
                        break;
                    // Every child other than RegSz is logged here and adds no entry. Each RegSz
                    // child adds its own entry, so one call can append several.
                    default:
                        Logger.WriteBARLog("Verify RegKeyLoop for " + node.LocalName + " not found file " + System.IO.Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
                        break;
                }
            }
            
        }
    }
}
