/*
 * Holds a prerequisite's status text, handlerData and isInstallable flag.
 */
namespace PatchScanner
{
    public class PrerequisitesDetail
    {
        public string status { get; set; }
        public string handlerData { get; set; }
        public bool isInstallable { get; set; }
    }
}
