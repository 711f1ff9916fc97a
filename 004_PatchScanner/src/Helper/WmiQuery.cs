/*
 * Runs a WQL query in a WMI namespace, both taken from a rule XML node or the constructor. It
 * appends 1 to the shared ARResult list when the query returns at least one item, and 0 otherwise.
 */
using System;
using System.Management;
using PatchScanner.Helper;
using System.Xml;

namespace PatchScanner.Helper
{
    [Serializable()]
    public class WmiQuery
    {
        public String NameSpace { get; set; }
        public String WqlQuery { get; set; }

        public WmiQuery(String nameSpace, String wqlQuery)
        {
            this.NameSpace = nameSpace;
            this.WqlQuery = wqlQuery;
        }

        public WmiQuery(XmlNode xnode)
        {
            foreach (XmlAttribute attrib in xnode.Attributes)
            {
                // The XML attribute is Namespace, and NameSpace stays null when it is absent;
                // other attributes are ignored.
                if(attrib.LocalName == "Namespace")
                    NameSpace = attrib.Value;
                else if(attrib.LocalName == "WqlQuery")
                    WqlQuery = attrib.Value;                
            }
        }


        public void GetResult(String patchloggerfile, int level, ref ARResult arresult)
        {
            String log = "Namespace : " + NameSpace + " WqlQuery : " + WqlQuery;

            // Any exception from the query is caught, so exactly one entry is still appended and
            // the message goes to the patch log.
            try
            {                
                Boolean result = WMIUtil.RunQuery(NameSpace, WqlQuery).Count > 0;
                if (result) arresult.AppRuleResult.Add(1);
                else arresult.AppRuleResult.Add(0);            
                Logger.WritePatchLog(patchloggerfile, level, string.Format("WmlQuery {0} result : {1}", log, result));
            }
            catch (Exception e)
            {
                arresult.AppRuleResult.Add(0);
                Logger.WritePatchLog(patchloggerfile, level, "WmlQuery Error : " + e.Message);
            }       
        }
    }
}
