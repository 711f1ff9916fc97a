/*
 * Holds a detectoid's status, type and applicability-rule text, and sorts that rule text into a
 * coarse category by plain substring matching. The category getter tests a fixed list of markers
 * in order and returns the label of the first one found.
 */
using System;
using System.Linq;

namespace PatchScanner
{
    public class DetectoidDetail
    {
        public string status { get; set; }
        public string DetectoidType { get; set; }
        public string ApplicabilityRules { get; set; }
        /// <summary>
        /// Order matters because the first match wins: rule text containing both
        /// "bar:WindowsLanguage" and "bar:Processor Architecture=" yields "language", not "Arch".
        /// ApplicabilityRules must be non-null when this is read, since Contains is called on it
        /// directly.
        /// </summary>
        public string mtDetectoidType
        {
            get
            {
                if(ApplicabilityRules.Contains("bar:WindowsLanguage"))
                    return "language";
                if (ApplicabilityRules.Contains("Key=\"HKEY_LOCAL_MACHINE\" Subkey=\"SYSTEM\\CurrentControlSet\\Control\\Nls\\Language\" Value=\"InstallLanguage\""))
                    return "language";
                
                if (ApplicabilityRules.Contains("bar:WindowsVersion"))                    
                    return "WindowsVersion";
                if (ApplicabilityRules.Contains("Key=\"HKEY_LOCAL_MACHINE\" Subkey=\"SOFTWARE\\Microsoft\\Windows\\Setup\\DynamicUpdate\\ClientApplicationInfo\" Value=\"Build\""))                    
                    return "WindowsVersion";
                if (ApplicabilityRules.Contains("Key=\"HKEY_LOCAL_MACHINE\" Subkey=\"SOFTWARE\\Microsoft\\Windows\\Setup\\DynamicUpdate\\ImageInfo\" Value=\"Build\""))                    
                    return "WindowsVersion";

                // The second test catches rules where the Key attribute is not directly followed
                // by the EditionID Subkey text, which the exact first string would miss.
                if (ApplicabilityRules.Contains("Key=\"HKEY_LOCAL_MACHINE\" Subkey=\"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\" Value=\"EditionID\"") || (ApplicabilityRules.Contains("Key=\"HKEY_LOCAL_MACHINE\"") && ApplicabilityRules.Contains("Subkey=\"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\" Value=\"EditionID\"")))
                    return "Edition";

                // Only the subkey prefix is checked, so any subkey or value under NET Framework
                // Setup counts as DotNet.
                if (ApplicabilityRules.Contains("Key=\"HKEY_LOCAL_MACHINE\" Subkey=\"SOFTWARE\\Microsoft\\NET Framework Setup"))
                    return "DotNet";

                if (ApplicabilityRules.Contains("bar:Processor Architecture="))
                    return "Arch";

                if (ApplicabilityRules.Contains("Key=\"HKEY_LOCAL_MACHINE\" Subkey=\"SOFTWARE\\Microsoft\\Windows\\Setup\\DynamicUpdate\\ClientApplicationInfo\" Value=\"Arch\""))
                    return "Arch";

                if (ApplicabilityRules.Contains("Key=\"HKEY_LOCAL_MACHINE\" Subkey=\"SOFTWARE\\Microsoft\\Windows\\Setup\\DynamicUpdate\\ImageInfo\" Value=\"Arch\""))
                    return "Arch";
                                                
                // An empty string, not null, means no known category matched.
                return "";
            }
        }
    }
}
