/*
 * Plain data classes for patch applicability results, serialized with Newtonsoft.Json.
 * StringEnumConverter writes each Operator as its enum name instead of a number. The constructors
 * create empty lists, and an empty HandlerData, so a fresh object serializes with [] and an object
 * rather than null.
 */
using System.Collections.Generic;

namespace PatchScanner.Helper
{
    /// <summary>
    /// Result : Result DS for Patch Applicability
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Six independent flags; nothing in this class keeps them consistent with one another.
        /// </summary>
        public bool Installed { get; set; }
        public bool Installable { get; set; }
        public bool Ready { get; set; }
        public bool NotReady { get; set; }
        public bool FileMissing { get; set; }
        public bool PrerequisiteFileMissing { get; set; }
    }
    public class PreReqResult
    {
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public BAROperator Operator { get; set; }
        /// <summary>
        /// Holds one Result per prerequisite, combined under Operator.
        /// </summary>
        public List<Result> Result { get; set; }

        public PreReqResult()
        {
            Result = new List<PatchScanner.Helper.Result>();
        }
    }
    public class BundledResult
    {
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public BAROperator Operator { get; set; }
        public List<Result> Result { get; set; }
        /// <summary>
        /// IsInstalled and IsInstallable are set separately from the per-item Result list; this
        /// class does not derive them from it.
        /// </summary>
        public bool IsInstalled { get; set; }
        public bool IsInstallable { get; set; }
        public HandlerData handlerData { get; set; }

        public BundledResult()
        {
            Result = new List<PatchScanner.Helper.Result>();
            handlerData = new HandlerData();
        }
    }
    public class HandlerData
    {
        public string program { get; set; }
        public string argument { get; set; }
    }
    public class ARResult
    {
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public BAROperator Operator { get; set; }
        /// <summary>
        /// Holds one integer per application rule, combined under Operator.
        /// </summary>
        public List<int> AppRuleResult { get; set; }

        public ARResult()
        {
            AppRuleResult = new List<int>();
        }
    }
    public class KBResult
    {
        public string kbid { get; set; }
        public bool isInstalled { get; set; }
    }
    public class clsPatchData
    {
        public string patchUuid { get; set; }
    }
}
