/*
 * Event data carrying one update's uuid, kbid, PatchStatus and remarks text.
 */
using System;

namespace PatchScanner
{
    public class PublishResultArgs : EventArgs
    {
        public string uuid { get; set; }
        public string kbid { get; set; }
        public PatchStatus status { get; set; }
        public string remarks { get; set; }
    }
}
