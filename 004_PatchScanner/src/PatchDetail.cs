namespace PatchScanner
{
    /// <summary>
    /// detail class for PatchInfo
    /// </summary>
    public class PatchDetail
    {
        /// <summary>
        /// patch file store directory
        /// </summary>
        public string directory { get; set; }
        /// <summary>
        /// full path of the update file
        /// </summary>
        public string filepath { get; set; }
        /// <summary>
        /// result status of the last update
        /// </summary>
        public string status { get; set; }
        /// <summary>
        /// Kb Article ID
        /// </summary>
        public string kbid { get; set; }
        /// <summary>
        /// createDate
        /// </summary>
        public long creationDate { get; set; }
        /// <summary>
        /// supercedes
        /// </summary>
        public string supersedes { get; set; }
        /// <summary>
        /// Free-text note stored with the patch record.
        /// </summary>
        public string Remarks { get; set; }

        /// <summary>
        /// Opaque data passed to whatever handles this patch.
        /// </summary>
        public string handlerData { get; set; }
    }
}
