/*
 * Holds an update's updateid, title, description, kbid and a long createDate value.
 */
namespace PatchScanner
{
    public class clsUpdateData
    {
        public string updateid { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string kbid { get; set; }
        public long createDate { get; set; }//long
    }
}
