using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using PatchScanner.Helper;

namespace PatchScanner
{
    public class XMLHelper
    {
        private string TXTLISTFILENAME = "allpatchlist.txt";
        private List<string> allfiles = new List<string>();
        private List<PatchFile> patchfiles = new List<PatchFile>();

        /// <summary>
        /// 扫描目录及其子目录下所有的 *.xml 文件，并读取 allpatchlist.txt
        /// </summary>
        /// <param name="xmlrootpath">file path</param>
        public void initFileList(string xmlrootpath)
        {
            // This overload does not clear the lists first. Calling it twice appends duplicates,
            // unlike the array overload below.
            getAllFile(xmlrootpath);
            getPatchfiles(xmlrootpath);
        }

        /// <summary>
        /// Both lists are cleared before the scan, so calling this again replaces the earlier
        /// results rather than adding to them.
        /// </summary>
        public void initFileList(string[] dirs)
        {
            allfiles.Clear();
            getAllFile(dirs);

            patchfiles.Clear();
            getPatchfiles(dirs);
        }

        /// <summary>
        /// 扫描所有的*.xml 文件
        /// </summary>
        /// <param name="dirpath"></param>
        private void getAllFile(string dirpath)
        {
            // Only files directly in this directory are taken here. Subdirectories are reached
            // through the recursive call that follows.
            allfiles.AddRange(Directory.GetFiles(dirpath, "*.xml"));
            var dirs = Directory.GetDirectories(dirpath);
            getAllFile(dirs); // recursive.
        }

        private void getAllFile(string[] dirs)
        {
            foreach (string dir in dirs)
            {
                getAllFile(dir);
            }
        }


        /// <summary>
        /// 扫描 allpatchlist.txt
        /// </summary>
        /// <param name="dirpath"></param>
        private void getPatchfiles(string dirpath)
        {
            if (File.Exists(Path.Combine(dirpath, TXTLISTFILENAME)))
            {
                using (StreamReader sr = new StreamReader(Path.Combine(dirpath, TXTLISTFILENAME)))
                {
                    string context = sr.ReadToEnd();
                    // Splitting on "\n" alone leaves a trailing '\r' on lines with CRLF endings.
                    // The fields below are trimmed, which strips it.
                    var lines = context.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    foreach (var line in lines)
                    {
                        try
                        {
                            var items = line.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                            if (items.Length > 0)
                            {
                                var itemdetail = items[0].Split(new char[] { ',' });//将候选补丁分类
                                if (itemdetail.Length > 2)//补丁的路径
                                {
                                    // Only the text before the first double quote is split on
                                    // commas, so a quoted sub-KB list never reaches here. A line
                                    // such as name,cat,1600000000000 gives the file
                                    // <dir>\name.xml, category "cat" and that timestamp. An empty
                                    // third field takes the current time in milliseconds, and a
                                    // non-numeric one throws into the catch below, which skips the
                                    // line.
                                    patchfiles.Add(new PatchFile { fileName = dirpath + "\\" + itemdetail[0].Trim() + ".xml", category = itemdetail[1].Trim() ?? "", timestamp = string.IsNullOrEmpty(itemdetail[2].Trim()) ? SysUtility.GetMillis(DateTime.Now) : Convert.ToInt64(itemdetail[2].Trim()) });
                                }
                                else if (itemdetail.Length > 1)//补丁kb
                                {
                                    patchfiles.Add(new PatchFile { fileName = dirpath + "\\" + itemdetail[0].Trim() + ".xml", category = itemdetail[1].Trim() ?? "" });
                                }
                                else
                                {
                                    patchfiles.Add(new PatchFile { fileName = dirpath + "\\" + itemdetail[0].Trim() + ".xml", category = "" });
                                }
                            }
                            // Splitting on the double quote turns "file.xml","kb2345,kb3434" into
                            // three pieces: file.xml, a lone comma, and the KB list. items[1] is
                            // that lone comma, so trimming and splitting it on commas leaves no
                            // entries. The sub-KB list sits in items[2] and is never read here.
                            if (items.Length > 1) //子KB, like "file.xml","kb2345,kb3434"
                            {
                                var sub_kbids = items[1].Replace("\r", "").Trim();
                                if (!string.IsNullOrEmpty(sub_kbids))
                                    patchfiles[patchfiles.Count - 1].sub_kbids = new List<string>(sub_kbids.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A bad line is logged and skipped, so one malformed entry does not
                            // stop the rest of the file from loading.
                            Logger.WritePatchLog("Patchscan.log", 1, "Error occured in getPatchfiles (ignored, execution continues) : " + ex.Message);
                        }
                    }
                }
            }
            // Recursion runs whether or not a list file exists here, so every subdirectory's list
            // is appended to the same collection.
            var dirs = Directory.GetDirectories(dirpath);
            getPatchfiles(dirs);
        }

        private void getPatchfiles(string[] dirs)
        {
            foreach (var dir in dirs)
            {
                getPatchfiles(dir);
            }
        }

        /// <summary>
        /// 返回patch file list
        /// </summary>
        /// <returns></returns>
        public List<PatchFile> getpatchfilesList()
        {
            // The live internal list is returned, so changes made by the caller affect this
            // helper's state.
            return patchfiles;
        }

        /// <summary>
        /// 返回all file list
        /// </summary>
        /// <returns></returns>
        public List<string> getallfilesList()
        {
            return allfiles;
        }

        public UpdatePackage LoadXML(string xmlfile)
        {
            UpdatePackage ud = new UpdatePackage();
            ud.LoadFromXML(xmlfile);
            return ud;
        }
    }

    public class UpdatePackage
    {
        public UpdateRevisionId updateIdentity { get; set; }
        public string Language { get; set; }
        public bool isPublic { get; set; }
        public Uri supportURL { get; set; }
        public DateTime creationDate { get; set; }
        public string kbArticleID { get; set; }
        public string legacyName { get; set; }
        public string publicationState { get; set; }
        public string publisherID { get; set; }
        public PackageUpdateType updateType { get; set; }

        public string ReleaseVersion { get; set; }
        public string ProductName { get; set; }
        public string DetectoidType { get; set; }

        public Prerequisites prerequisites { get; set; }
        public XmlNode nodeRelationships { get; set; }
        public XmlNode nodeApplicabilityRules { get; set; }
        public XmlNode nodeSupersededUpdates { get; set; }
        public XmlNode nodeHandlerSpecificData { get; set; }
        public XmlNode nodeBundledUpdates { get; set; }

        public string prerequisitesXML { get; set; }
        public string ApplicabilityRules { get; set; }
        public PatchStatus patchStatus { get; set; }
        /// <summary>
        /// wua漏洞补丁是否被检测到
        /// </summary>
        public bool isInstalled { get; set; }
        /// <summary>
        /// 取代的补丁列表
        /// </summary>
        public string supersedes { get; set; }
        public string categoryType { get; set; }
        public string argument { get; set; }
        public string program { get; set; }
        public bool isBundledUpdatesXML { get; set; }

        /// <summary>
        /// component based servicing标记
        /// </summary>
        public bool cbsInstalled { get; set; }
        public bool regpatchInstalled { get; set; }

        public UpdatePackage() { isBundledUpdatesXML = false; }
        public UpdatePackage(bool isbundledxml)
        {
            isBundledUpdatesXML = isbundledxml;
        }
        public void LoadFromXML(string xmlfile)
        {
            #region by patch status init
            // The status is set when the file is missing, but doc.Load below still runs and throws
            // for a missing file. The caller therefore sees an exception rather than a package.
            if (!File.Exists(xmlfile))
                patchStatus = PatchStatus.FileMissing;
            #endregion
            XmlDocument doc = new XmlDocument();
            // Setting the resolver to null stops external DTDs and entities from being fetched
            // while the definition loads.
            doc.XmlResolver = null;
            doc.Load(xmlfile);
            // Identity and properties are read from the whole document. The sections below take
            // only the first matching element of each kind.
            this.updateIdentity = GetUpdateID(doc);
            GetProperties(doc);
            XmlNodeList nodelist = doc.GetElementsByTagName("upd:Relationships");
            if (nodelist.Count > 0)
                this.nodeRelationships = nodelist[0];
            nodelist = doc.GetElementsByTagName("upd:ApplicabilityRules");
            if (nodelist.Count > 0)
                this.nodeApplicabilityRules = nodelist[0];
            nodelist = doc.GetElementsByTagName("upd:SupersededUpdates");
            if (nodelist.Count > 0)
            {
                this.nodeSupersededUpdates = nodelist[0];
                this.supersedes = GetSupersededString(this.nodeSupersededUpdates);

            }
            else
            {
                this.supersedes = string.Empty;
            }
            nodelist = doc.GetElementsByTagName("upd:HandlerSpecificData");
            if (nodelist.Count > 0)
            {
                this.nodeHandlerSpecificData = nodelist[0];
                // When both InstallCommand and MsiData are present, whichever comes later in
                // document order sets program and argument.
                foreach (XmlNode xn in this.nodeHandlerSpecificData.ChildNodes)
                {
                    try
                    {
                        if (xn.LocalName == "CategoryInformation") //Category information node
                        {
                            if (xn.Attributes["CategoryType"] != null)
                            {
                                this.categoryType = xn.Attributes["CategoryType"].Value;
                            }
                        }
                        else if (xn.LocalName == "InstallCommand") //Install command node
                        {
                            if (xn.Attributes["Arguments"] != null)
                            {
                                this.argument = xn.Attributes["Arguments"].Value;
                            }
                            if (xn.Attributes["Program"] != null)
                            {
                                this.program = xn.Attributes["Program"].Value;
                            }
                        }
                        else if (xn.LocalName == "MsiData")
                        {
                            if (xn.Attributes["ProductCode"] != null)
                            {
                                // For MSI packages, argument holds the product code and program
                                // holds the MSI file name, reusing the install-command fields.
                                this.argument = xn.Attributes["ProductCode"].Value;
                            }
                            if (xn.Attributes["MsiFile"] != null)
                            {
                                this.program = xn.Attributes["MsiFile"].Value;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error on one child is logged and the loop moves on to the next child.
                        Logger.WritePatchLog("Patchscan.log", 1, "Error occured in LoadFromXML (ignored, execution continues) : " + ex.Message);
                    }
                }
            }
            nodelist = doc.GetElementsByTagName("upd:BundledUpdates");
            if (nodelist.Count > 0)
                this.nodeBundledUpdates = nodelist[0];
        }


        /// <summary>
        /// Returns the superseded UpdateIDs as a comma-separated string with no trailing comma, for
        /// example "A,B". When there are none, it returns an empty string.
        /// </summary>
        private string GetSupersededString(XmlNode xnode)
        {
            string retstr = string.Empty;
            foreach (XmlNode node in xnode)
            {
                if (node.LocalName == "UpdateIdentity")
                {
                    foreach (XmlAttribute attribute in node.Attributes)
                    {
                        switch (attribute.LocalName)
                        {
                            case "UpdateID":
                                retstr += attribute.InnerText + ",";
                                break;
                        }
                    }
                }
            }
            if (retstr.Length > 0)
                retstr = retstr.Substring(0, retstr.Length - 1);
            return retstr;
        }

        /// <summary>
        /// Only an UpdateIdentity whose parent is named Update counts. If there are several, the
        /// last one wins. If none exists, the result has a null id and revision 0.
        /// </summary>
        private UpdateRevisionId GetUpdateID(XmlDocument xdoc)
        {
            UpdateRevisionId target = new UpdateRevisionId();
            XmlNodeList nodelist = xdoc.GetElementsByTagName("upd:UpdateIdentity");
            foreach (XmlNode node in nodelist)
            {
                if ((node.ParentNode) != null)
                {
                    if (node.ParentNode.LocalName == "Update")
                        target = DecodeUpdateID(node);
                }
            }
            return target;
        }

        private void GetProperties(XmlDocument xdoc)
        {
            XmlNodeList nodelist = xdoc.GetElementsByTagName("upd:Properties");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            foreach (XmlNode node in nodelist)
            {
                if (node.LocalName == "Properties")
                {
                    if (node.Attributes.Count > 0)
                    {
                        XmlAttributeCollection xac = node.Attributes;
                        if (xac["LegacyName"] != null)
                            this.legacyName = xac["LegacyName"].Value;
                        if (xac["CreationDate"] != null)
                            this.creationDate = DateTime.Parse(xac["CreationDate"].Value, culture).ToUniversalTime();
                        if (xac["PublicationState"] != null)
                            this.publicationState = xac["PublicationState"].Value;
                        if (xac["PublisherID"] != null)
                            this.publisherID = xac["PublisherID"].Value;
                        if (xac["IsPublic"] != null)
                            this.isPublic = Convert.ToBoolean(xac["IsPublic"].Value);
                        if (xac["UpdateType"] != null)
                            this.updateType = (PackageUpdateType)Enum.Parse(typeof(PackageUpdateType), xac["UpdateType"].Value);
                        if (xac["ReleaseVersion"] != null)
                            this.ReleaseVersion = xac["ReleaseVersion"].Value;
                        if (xac["ProductName"] != null)
                            this.ProductName = xac["ProductName"].Value;
                        if (xac["DetectoidType"] != null)
                            this.DetectoidType = xac["DetectoidType"].Value;
                    }
                    if (node.HasChildNodes)
                    {
                        for (int i = 0; i < node.ChildNodes.Count; ++i)
                        {
                            if (node.ChildNodes[i] is XmlElement)
                            {
                                XmlElement xel = (XmlElement)node.ChildNodes[i];
                                if (xel.LocalName == "SupportUrl")
                                {
                                    // A SupportUrl that is not an absolute URI throws
                                    // UriFormatException.
                                    this.supportURL = new Uri(xel.InnerText);
                                }
                                else if (xel.LocalName == "KBArticleID")
                                {
                                    this.kbArticleID = xel.InnerText;
                                }
                                else if (xel.LocalName == "Language")
                                {
                                    this.Language = xel.InnerText;
                                }
                            }
                            else if (node.ChildNodes[i] is XmlComment)
                            {
                                //do nothing
                            }
                        }
                    }
                }
            }
        }

        private UpdateRevisionId DecodeUpdateID(XmlNode node)
        {
            UpdateRevisionId target = new UpdateRevisionId();
            if (node.Attributes.Count > 0)
            {
                XmlAttributeCollection xac = node.Attributes;
                if (xac["UpdateID"] != null)
                {
                    // Upper-casing the id makes Equals, which compares ordinally, match ids that
                    // differ only in letter case.
                    target.UpdateId = xac["UpdateID"].Value.ToUpperInvariant();
                }
                if (xac["RevisionNumber"] != null)
                {
                    // A RevisionNumber attribute that is not numeric throws FormatException.
                    target.RevisionNumber = Convert.ToInt32(xac["RevisionNumber"].Value);
                }
            }
            return target;
        }


        public HandlerData GetHandlerData()
        {
            return new HandlerData() { program = this.program, argument = this.argument };
        }
    }

    public class UpdateRevisionId
    {
        private string updateId;
        private int revisionNumber;
        public string UpdateId
        {
            get { return updateId; }
            set { updateId = value; }
        }
        public int RevisionNumber
        {
            get { return revisionNumber; }
            set { revisionNumber = value; }
        }
        public UpdateRevisionId() { }
        public UpdateRevisionId(string updateId)
        {
            this.updateId = updateId;
            this.revisionNumber = 0;
        }
        public UpdateRevisionId(string updateId, int revisionNumber)
        {
            this.updateId = updateId;
            this.revisionNumber = revisionNumber;
        }

        /// <summary>
        /// Two ids are equal only when both the id string and the revision number match. Id strings
        /// are compared case-sensitively.
        /// </summary>
        public override bool Equals(object obj)
        {
            UpdateRevisionId target = obj as UpdateRevisionId;
            if (target != null)
            {
                return this.updateId == target.UpdateId && this.revisionNumber == target.RevisionNumber;
            }
            else
                return false;
        }

        public override int GetHashCode()
        {
            // The hash is consistent with Equals: equal ids give equal hashes, and a null id
            // contributes 0.
            return (this.updateId == null ? 0 : this.updateId.GetHashCode()) ^ this.revisionNumber;
        }
    }

    public class Prerequisites
    {
        //UpdateIdentity
        public List<UpdateRevisionId> updidentity { get; set; }
        public List<AtLeast> atleastCriteria { get; set; }
    }
    public class AtLeast
    {
        public bool IsCategory { get; set; }
        public List<UpdateRevisionId> identities { get; set; }
    }

    /// <summary>
    /// patch information
    /// </summary>
    public class PatchFile
    {
        public string fileName { get; set; }
        public string category { get; set; }
        public long timestamp { get; set; }
        public List<string> sub_kbids { get; set; }
    }

    public static class XMLExt
    {
        public static string Serialize<T>(this T value)
        {
            // A null value gives an empty string, not an XML document.
            if (value == null)
            {
                return string.Empty;
            }
            try
            {
                var xmlserializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                var stringWriter = new System.IO.StringWriter();
                using (var writer = System.Xml.XmlWriter.Create(stringWriter))
                {
                    xmlserializer.Serialize(writer, value);
                    // The string is read before the writer is disposed, so output the writer has
                    // not yet flushed may be missing from the result.
                    return stringWriter.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any serializer failure is rethrown wrapped, with the original exception kept as
                // the inner exception.
                throw new Exception("An error occurred", ex);
            }
        }
    }
}
