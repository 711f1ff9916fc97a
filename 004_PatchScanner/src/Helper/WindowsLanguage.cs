/*
 * Matches the system language given at construction against the Language attribute of a rule XML
 * node, appends 1 or 0 to the shared ARResult list, and logs the comparison.
 */
using System;
using System.Management;
using PatchScanner.Helper;
using System.Xml;

namespace PatchScanner.Helper
{
    public class WindowsLanguage
        {
        public String Language { get; set; }


        public WindowsLanguage(String language)
        {
            this.Language = language;                      
        }               
        
        public void Compare(String patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
        {        
            Boolean result = true;

            String log = string.Empty;

            // The test is an exact, case-sensitive string match. A node with no Language attribute
            // leaves result true, so it passes with an empty log text.
            foreach (XmlAttribute attrib in xnode.Attributes)
            {
                if (attrib.LocalName == "Language")
                {
                    log += "Language Check : " + attrib.Value + " actual : " + this.Language;
                    if (Language != attrib.Value)
                    {
                        result = false;
                    }
                }
            }           

            if (result) arresult.AppRuleResult.Add(1);
            else arresult.AppRuleResult.Add(0);
            Logger.WritePatchLog(patchloggerfile, level, string.Format("WindowsLanguage {0} result : {1}", log, result));
        }
    }    
}
