/*
 * Holds two long values, one for DefenderAV and one for MRT.
 */
namespace PatchScanner
{
    public class LastTimeStamp
    {
        public long DefenderAV { get; set; }
        public long MRT { get; set; }
    }
}
