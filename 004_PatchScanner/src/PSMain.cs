/*
 * Scans a set of update-package XML files against the local machine and records a status for each
 * one in concurrent dictionaries that are saved as JSON. Callers load a file list with
 * UpdatePatchList or ScanSingleFile, set the category filter, the monitored statuses and the
 * installed-list text, and then call StartScan. StartScan clears the per-run caches, runs every
 * file through Scanfile on parallel workers, and writes dsPatchScanData to patchScan.data under
 * the Result folder. Scanfile combines several installed checks with a recursive evaluation of
 * each package's prerequisites, applicability rules and bundled updates through ProcessXML.
 * Category, detectoid and software outcomes are cached by update id, so a package reached again
 * during the run reuses its stored outcome. Two events report the end of the list and each batch
 * of monitored results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Threading;
using PatchScanner.Helper;
using System.Collections.Concurrent;
using System.Diagnostics;
using PatchScanner.CBSApplicability;
using PatchScanner.MSIApplicability;
using PatchScanner.BasicApplicability;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WUApiLib;

namespace PatchScanner
{
    /// <summary>
    /// One instance holds the file lists, filters, result dictionaries and counters for a scan. The
    /// parallel workers started by ProcessXMLList all read and write these same instance fields,
    /// which is why the dictionaries are concurrent and the publish counter is updated under a
    /// lock. The static loggingRequired flag is shared by every instance.
    /// </summary>
    public class PSMain
    {
        /// <summary>
        /// Selects the ProcessXML overload that also walks BundledUpdates and collects handler
        /// data. It starts true and no member of this class changes it, so Scanfile takes the
        /// bundled branch and stores serialized handler data.
        /// </summary>
        private bool bundleupdatescan = true;
        /// <summary>
        /// Indent level passed to Logger.WritePatchLog. Scanfile resets it to 0 before evaluating a
        /// file, and each ProcessXML call raises it by one on entry and lowers it on every return
        /// path, so nested prerequisite logs appear one level deeper than their parent.
        /// </summary>
        private int level = 1;
        /// <summary>
        /// Only DefenderAV is read, by CheckDefinitionTimeStamp, as the cutoff below which
        /// definition files are skipped.
        /// </summary>
        private LastTimeStamp lastTimeStamp = new LastTimeStamp();

        /// <summary>
        /// Pause interval counted in files. ProcessXMLList recomputes it for each run as the file
        /// count divided by 200, with 10 as the fallback; a worker whose 1-based file index is a
        /// multiple of it sleeps processFilesSleep milliseconds before scanning.
        /// </summary>
        private int processFilesInSlot = 10;
        private int processFilesSleep = 100;

        /// <summary>
        /// Number of monitored results since the last publistResult event. It is reset to 0 at the
        /// start of each run and after each event.
        /// </summary>
        private int patchpublishcount = 0;
        /// <summary>
        /// The count must exceed this threshold before publistResult fires, and the threshold
        /// doubles after each event. With the initial 10 the event comes after the 11th matching
        /// result, then after 21 more, then after 41 more. SetMonitorStatus(string, int) replaces
        /// it, but ProcessXMLList does not reset it between runs, so a doubled value carries over.
        /// </summary>
        private int MAX_PATCHPUBLISH_COUNT = 10;
        /// <summary>
        /// Init sets this to PatchFiles under the application folder. UpdatePatchList(string) and
        /// ScanSingleFile overwrite it, while the string[] overload leaves it unchanged.
        /// </summary>
        private string XMLRootDir;
        /// <summary>
        /// CheckPublishResult clears this after an event, so the next slot boundary skips its pause
        /// and sets the flag again. ProcessXMLList sets it true at the start of each run.
        /// </summary>
        private bool sleeprequired = true;
        /// <summary>
        /// Free text supplied through UpdateInstalledResult and empty after construction.
        /// IsPatchInstalled searches it with a regular expression for "KB" followed by the number,
        /// so the caller's list must carry that upper-case prefix.
        /// </summary>
        private string patchinstalledlist;
        /// <summary>
        /// Status names that trigger publish counting. CheckPublishResult compares them with the
        /// upper-cased PatchStatus name, and nothing is counted while the list is null.
        /// </summary>
        private List<string> monitorStatus;
        /// <summary>
        /// Update ids that IsPatchInstalled consults for KBs listed in defenderKBIds. StartScan
        /// refreshes it from GetUpdates except in single-file mode, where it keeps whatever value
        /// it already had.
        /// </summary>
        private List<string> historyUpdates;
        /// <summary>
        /// ScanSingleFile sets this and nothing clears it, so every later StartScan call on this
        /// instance also skips GetUpdates.
        /// </summary>
        private bool scansinglefile = false;
        private string OSVersion = string.Empty;
        /// <summary>
        /// Folder for patchScan.data. CleanResult deletes and recreates it at the start of every
        /// run, and SavePatchScanData writes the file back when the run ends.
        /// </summary>
        private string resultDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Result");
        public static bool loggingRequired;
        public static bool DEVLOG = true;
        /// <summary>
        /// Every XML path found under the scanned directories. GetUpdateIdFile searches it to turn
        /// the update ids referenced by prerequisites and bundled updates into file paths, so a
        /// referenced file must be in this list even when it is not scanned itself.
        /// </summary>
        private List<string> allfiles;
        /// <summary>
        /// The files that ProcessXMLList iterates. Each entry carries its path, category, timestamp
        /// and an optional sub-KB list.
        /// </summary>
        private List<PatchFile> patchfiles;
        /// <summary>
        /// Category filter for Scanfile: a file is evaluated when its category is in the list or
        /// when the first entry is "*". It must be set before StartScan, because Scanfile indexes
        /// the first element.
        /// </summary>
        private List<string> appliedcategories;
        /// <summary>
        /// KB values whose installed-list match also requires their update id to be in
        /// historyUpdates. When this is null, the extra check is skipped.
        /// </summary>
        private List<string> defenderKBIds;

        /// <summary>
        /// Per-file results keyed by the file name without extension: status, path, folder name,
        /// KB, creation time, supersedes and handler data JSON. SavePatchScanData persists this
        /// dictionary, and GetPatchResult and GetHandlerData read it.
        /// </summary>
        private ConcurrentDictionary<string, PatchDetail> dsPatchScanData = null;
        /// <summary>
        /// The detectoid, category and prerequisite dictionaries cache results by update id for the
        /// current run. ProcessXML reads them before evaluating a package of the matching type and
        /// writes them afterwards, so a package reached again as a prerequisite or bundled child
        /// reuses its first result.
        /// </summary>
        private ConcurrentDictionary<string, string> dsResultDetectoid = null;
        private ConcurrentDictionary<string, CategoryDetail> dsResultCategory = null;
        private ConcurrentDictionary<string, PrerequisitesDetail> dsResultPrerequisite = null;
        /// <summary>
        /// GetPatchResult appends these update ids to its INSTALLED list after the dictionary
        /// matches.
        /// </summary>
        private List<clsUpdateData> lstupdates = new List<clsUpdateData>();
        /// <summary>
        /// The machine's processor and Windows version are captured once, when the instance is
        /// created. VerifyBasicApplicabilityRule compares copies of them against Processor and
        /// WindowsVersion rule nodes.
        /// </summary>
        private Processor sysprocessor = SysUtility.GetProcessor();
        private WindowsVersion sys = SysUtility.GetWindowsVersion();

        /// <summary>
        /// Init prepares the result folder and caches and reloads any previous patchScan.data.
        /// </summary>
        public PSMain()
        {
            Init();
        }

        /// <summary>
        /// loggingRequired is static, so this value applies to every instance, including instances
        /// created earlier.
        /// </summary>
        public PSMain(bool logxml)
        {
            loggingRequired = logxml;
            Init();
        }

        /// <summary>
        /// Replaces the monitored status list; GetStatus describes the expected format.
        /// </summary>
        public void SetMonitorStatus(string status)
        {
            monitorStatus = GetStatus(status);
        }

        /// <summary>
        /// Also replaces the publish threshold. GetStatus catches its own exceptions, so this catch
        /// only logs failures from the assignments.
        /// </summary>
        public void SetMonitorStatus(string status, int patchcount)
        {
            try
            {
                monitorStatus = GetStatus(status);
                MAX_PATCHPUBLISH_COUNT = patchcount;
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog("Patchscan.log", level,
                                             string.Format("Error {0} occur while SetMonitorStatus.", ex.Message));
            }
        }

        /// <summary>
        /// Splits on commas and semicolons without trimming or changing case. "READY;NOTREADY"
        /// gives ["READY", "NOTREADY"], but "Ready, NotReady" gives "Ready" and " NotReady", and
        /// neither equals an upper-cased status. A null argument throws inside the try, is logged,
        /// and an empty list is returned.
        /// </summary>
        private List<string> GetStatus(string status)
        {
            List<string> lstStatus = new List<string>();

            try
            {
                if (status.Contains(',') || status.Contains(';'))
                {
                    lstStatus = status.Split(',', ';').ToList();
                }
                else
                {
                    lstStatus = status.Split(',').ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog("Patchscan.log", 1,
                                             string.Format("Error occured in GetStatus (ignored, execution continues) : {0}",
                                                           ex.Message));
            }

            return lstStatus;
        }

        public delegate void dlglistCompleted(object sender);

        public event dlglistCompleted listCompleted;

        /// <summary>
        /// The sender argument is not forwarded, and handlers always receive this instance, so the
        /// elapsed milliseconds that ProcessXMLList passes do not reach them.
        /// </summary>
        public void OnListCompleted(object sender)
        {
            // The delegate is copied to a local first, so a handler that unsubscribes on another
            // thread between the null check and the call cannot leave a null to invoke.
            dlglistCompleted handle = listCompleted;
            if (handle != null)
            {
                handle(this);
            }
        }

        public delegate void dlgPublistResult(object sender);

        public event dlgPublistResult publistResult;

        /// <summary>
        /// CheckPublishResult raises this while holding its lock. Handlers therefore run on a scan
        /// worker thread, and other workers that reach the lock wait until the handlers return.
        /// </summary>
        public void OnPublistResult(object sender)
        {
            dlgPublistResult handle = publistResult;
            if (handle != null)
            {
                handle(this);
            }
        }

        /// <summary>
        /// Splits on commas only, with no trimming. "Security Updates, Critical Updates" yields a
        /// second entry with a leading space, which no file category will equal.
        /// </summary>
        public void UpdateCatagories(string scategory)
        {
            appliedcategories = scategory.Split(',').ToList();
        }

        /// <summary>
        /// Splits on commas without trimming. Entries are compared as-is with the KB value that
        /// IsPatchInstalled receives: for a package's own KB that is its kbArticleID, and for
        /// sub-KBs it is lower-cased with "kb" removed.
        /// </summary>
        public void UpdateDefenderKBIDs(string kbids)
        {
            defenderKBIds = kbids.Split(',').ToList();
        }

        public void UpdateCatagories(List<string> categories)
        {
            appliedcategories = categories;
        }

        /// <summary>
        /// Loads every XML path under the given folders into allfiles and the patch files into
        /// patchfiles, keeping one file per name. "a\X.xml" and "b\X.xml" both group as "X", and
        /// only the first one listed survives. Any exception is logged and returns false, and
        /// allfiles may already have been replaced by then.
        /// </summary>
        public bool UpdatePatchList(string[] dirs)
        {
            try
            {
                Logger.WritePatchLog("Patchscan.log", level, "UpdatePatchList Started.");
                var xmlHelper = new XMLHelper();
                xmlHelper.initFileList(dirs);
                allfiles = xmlHelper.getallfilesList();
                patchfiles = xmlHelper.getpatchfilesList().GroupBy(g => Path.GetFileNameWithoutExtension(g.fileName)).Select(
                    f => f.FirstOrDefault()).ToList();

                Logger.WritePatchLog("Patchscan.log", level, "UpdatePatchList Completed.");
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog("Patchscan.log", level,
                                             string.Format("Error {0} occur while UpdatePatchList.", ex.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works like the array overload but also records the root folder and the OS version. On
        /// failure it returns false with XMLRootDir already changed.
        /// </summary>
        public bool UpdatePatchList(string xmlrootdir)
        {
            try
            {
                Logger.WritePatchLog("Patchscan.log", level, "UpdatePatchList Started.");
                XMLRootDir = xmlrootdir;
                var xmlHelper = new XMLHelper();
                xmlHelper.initFileList(XMLRootDir);
                allfiles = xmlHelper.getallfilesList();
                patchfiles = xmlHelper.getpatchfilesList().GroupBy(g => Path.GetFileNameWithoutExtension(g.fileName)).Select(
                    f => f.FirstOrDefault()).ToList();
                Logger.WritePatchLog("Patchscan.log", level, "UpdatePatchList Completed.");
                OSVersion = SysUtility.GetOSVersion().ToString();
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog("Patchscan.log", level,
                                             string.Format("Error {0} occur while UpdatePatchList.", ex.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds allfiles from the file's own folder so that referenced prerequisites and bundled
        /// updates can be resolved. It then narrows patchfiles to entries whose path equals the
        /// argument exactly, using ordinal comparison. If none match, it adds an entry with an
        /// empty category, which Scanfile accepts only when the first applied category is "*" or
        /// the list contains an empty string. Exceptions from the helper propagate to the caller.
        /// </summary>
        public bool ScanSingleFile(string xmlfilepath)
        {
            XMLRootDir = Path.GetDirectoryName(xmlfilepath);
            var xmlHelper = new XMLHelper();
            xmlHelper.initFileList(XMLRootDir);
            allfiles = xmlHelper.getallfilesList();
            patchfiles = xmlHelper.getpatchfilesList();
            patchfiles = patchfiles.FindAll(of => of.fileName == xmlfilepath);
            if (patchfiles.Count == 0)
            {
                patchfiles.Add(new PatchFile() {fileName = xmlfilepath, category = ""});
            }

            OSVersion = SysUtility.GetOSVersion().ToString();

            // Makes StartScan skip GetUpdates, for this call and for every later one.
            scansinglefile = true;

            return true;
        }

        /// <summary>
        /// Expects a file list from UpdatePatchList or ScanSingleFile and a category filter from
        /// UpdateCatagories before it is called. ProcessXMLList clears the result folder and caches
        /// and scans every listed file, then SavePatchScanData writes the new results. The return
        /// value is 0 whether or not any files failed.
        /// </summary>
        public int StartScan(log4net.ILog logger)
        {
            Logger.WritePatchLog("Patchscan.log", level, "Starting patch scan.");
            if (!scansinglefile)
                historyUpdates = GetUpdates();
            Logger.WritePatchLog("Patchscan.log", level, "Starting XML file scan.");
            ProcessXMLList(logger, patchfiles);

            SavePatchScanData();

            return 0;
        }

        /// <summary>
        /// Empties the patch results and the software cache. ProcessXMLList also replaces every
        /// cache at the start of a scan, so this mainly affects reads made before the next
        /// StartScan.
        /// </summary>
        public void SetFullScan()
        {
            dsPatchScanData.Clear();
            dsResultPrerequisite.Clear();
        }

        /// <summary>
        /// uuid is the dsPatchScanData key, which is the scanned file name without extension. An
        /// unknown key returns null, and the stored handlerData string is deserialized again on
        /// each call.
        /// </summary>
        public HandlerData GetHandlerData(string uuid)
        {
            HandlerData handlerData = null;
            if (dsPatchScanData.ContainsKey(uuid))
            {
                handlerData = JsonConvert.DeserializeObject<HandlerData>(dsPatchScanData[uuid].handlerData);
            }

            return handlerData;
        }

        public int StopScan()
        {
            return 0;
        }

        /// <summary>
        /// Stores the text that IsPatchInstalled searches. It must be set before StartScan for the
        /// installed-list check to find anything.
        /// </summary>
        public int UpdateInstalledResult(string installedlist)
        {
            patchinstalledlist = installedlist;
            return 0;
        }


        /// <summary>
        /// status must match the stored text exactly. Scanfile stores upper-cased PatchStatus names
        /// such as "INSTALLED" or "PARTIALLYINSTALLED", and files that were never evaluated keep
        /// the "Unknown" set by CheckAndInsert. Any exception ends the loop silently, and the
        /// entries collected so far are returned.
        /// </summary>
        public List<object> GetPatchResult(string status)
        {
            var patchdata = new List<object>();

            try
            {
                var patchkey = from n in dsPatchScanData
                               where n.Value.status == status
                               select n.Key;
                foreach (var key in patchkey)
                {
                    try
                    {
                        patchdata.Add(new clsPatchData() {patchUuid = key});
                    }
                    catch (Exception)
                    {
                    }
                }

                // For "INSTALLED", the ids in lstupdates are appended after the dictionary
                // matches, even when the same id is already in the list.
                if (status == "INSTALLED")
                {
                    foreach (var list in lstupdates)
                    {
                        patchdata.Add(new clsPatchData() {patchUuid = list.updateid});
                    }
                }
            }
            catch (Exception)
            {
            }

            return patchdata;
        }

        /// <summary>
        /// Method for clientlibrary
        /// </summary>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetHandlerSpecificData()
        {
            // Each element is a one-entry dictionary that maps a program to its argument. Elements
            // come first from the per-file results and then from the software cache, so the same
            // program can appear many times. Entries with no program, null handler data or JSON
            // that fails to parse are skipped one by one.
            var handlerdata = new List<Dictionary<string, string>>();

            try
            {
                foreach (var key in dsPatchScanData.Keys)
                {
                    var pd = dsPatchScanData[key];
                    try
                    {
                        var hd = JsonConvert.DeserializeObject<HandlerData>(pd.handlerData);
                        if (hd != null)
                        {
                            if (hd.program != null)
                            {
                                var pair = new Dictionary<string, string>();
                                pair.Add(hd.program, hd.argument);
                                handlerdata.Add(pair);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                foreach (var key in dsResultPrerequisite.Keys)
                {
                    var pd = dsResultPrerequisite[key];
                    try
                    {
                        var hd = JsonConvert.DeserializeObject<HandlerData>(pd.handlerData);
                        if (hd != null)
                        {
                            if (hd.program != null)
                            {
                                var pair = new Dictionary<string, string>();
                                pair.Add(hd.program, hd.argument);
                                handlerdata.Add(pair);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return handlerdata;
        }

        /// <summary>
        /// SetupDatabase runs first so that the Result folder and all four dictionaries exist, and
        /// LoadPatchScanData then replaces dsPatchScanData with the saved results. The reloaded
        /// results serve reads until the next scan, when CleanResult replaces them with an empty
        /// dictionary.
        /// </summary>
        private void Init()
        {
            patchinstalledlist = string.Empty;
            SetupDatabase();
            if (string.IsNullOrEmpty(XMLRootDir))
                XMLRootDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PatchFiles");
            if (File.Exists(Path.Combine(resultDir, "patchScan.data")))
                LoadPatchScanData();
        }

        private List<string> GetUpdates()
        {
            return new List<string>();
        }

        /// <summary>
        /// Joins each entry of the collection with a trailing semicolon, so "123" and "456" give
        /// "123;456;". The argument is cast to StringCollection, so any other type throws
        /// InvalidCastException.
        /// </summary>
        private string GetKBids(object KBArticleIDs)
        {
            var ret = string.Empty;
            foreach (var k in (StringCollection)KBArticleIDs)
            {
                ret = ret + k + ";";
            }
            return ret;
        }

        /// <summary>
        /// Deletes the Result folder recursively, including the patchScan.data saved by the
        /// previous run, then recreates the folder and every result dictionary. Each scan therefore
        /// starts with empty caches.
        /// </summary>
        private void CleanResult()
        {
            if (Directory.Exists(resultDir))
                Directory.Delete(resultDir, true);
            SetupDatabase();
        }

        /// <summary>
        /// Creating the folder here lets SavePatchScanData open its file without a check. The four
        /// dictionaries are replaced with new empty ones, and any earlier contents are discarded.
        /// </summary>
        private void SetupDatabase()
        {
            if (!Directory.Exists(resultDir))
                Directory.CreateDirectory(resultDir);
            CreatePatchScanData();
            CreateCategoryResultData();
            CreateDetectoidResultData();
            CreatePrerequisitesResultData();
        }

        /// <summary>
        /// Adds an "Unknown" entry for a file that is not yet in dsPatchScanData. It reads the KB,
        /// creation date and supersedes list from the XML and records the name of the file's parent
        /// folder. The return value is true on every path: a file that fails to load is only logged
        /// and gets no entry, so UpdatePatchStatus later finds nothing to update for it.
        /// </summary>
        private bool CheckAndInsert(log4net.ILog logger, string patchloggerfile, string patchfile)
        {
            bool ret = true;
            try
            {
                // The key is the file name without extension, so two files with the same name in
                // different folders share one entry and the second is not inserted.
                if (!dsPatchScanData.ContainsKey(Path.GetFileNameWithoutExtension(patchfile)))
                {
                    var updatepackage = new UpdatePackage();
                    updatepackage.LoadFromXML(patchfile);
                    var directoryname = new System.IO.DirectoryInfo(Path.GetDirectoryName(patchfile)).Name;
                    InsertPatchScanData(patchloggerfile, Path.GetFileNameWithoutExtension(patchfile), patchfile, directoryname, "Unknown", updatepackage.kbArticleID, SysUtility.GetMillis(updatepackage.creationDate), updatepackage.supersedes);
                }
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("Error occured while processing xml file {0} GetData Error : '{1}'", Path.GetFileName(patchfile), ex.Message));
            }

            return ret;
        }

        /// <summary>
        /// Only files in the "Definition Updates" category are checked. A file whose timestamp is
        /// older than lastTimeStamp.DefenderAV is skipped: a timestamp of 100 against a stored 150
        /// returns false, while 150 or later passes.
        /// </summary>
        private bool CheckDefinitionTimeStamp(log4net.ILog logger, PatchFile pf)
        {
            bool ret = true;
            if (pf.category == "Definition Updates")
            {
                if (pf.timestamp < lastTimeStamp.DefenderAV)
                {
                    ret = false;
                    logger.Info(string.Format("Last AV timestamp : {0} Patch timestamp : {1}.", lastTimeStamp.DefenderAV,
                                              pf.timestamp));
                }
            }

            return ret;
        }

        /// <summary>
        /// Runs one scan over the list. It resets the caches and counters, builds the CBS index,
        /// scans the files in parallel with periodic pauses, then raises listCompleted and flushes
        /// the patch log. Exceptions inside a worker are logged for that file; an exception during
        /// setup is logged and ends the run.
        /// </summary>
        private void ProcessXMLList(log4net.ILog logger, List<PatchFile> xmllisttoscan)
        {
            try
            {
                // Clearing first means results and caches from an earlier run, or from
                // patchScan.data, cannot be reused in this one.
                CleanResult();
                int filenumber = 0;
                patchpublishcount = 0;
                int totalfiles = xmllisttoscan.Count;
                // The pause interval grows with the list: 1,000 files give a pause every 5th file.
                // Fewer than 200 files give 0, which is replaced by 10 so the modulo below never
                // divides by zero.
                processFilesInSlot = totalfiles / 200;
                if (processFilesInSlot == 0)
                {
                    processFilesInSlot = 10;
                }
                sleeprequired = true;
                // Uses a sixth of the logical processors, with a minimum of one: 8 processors give
                // 1 worker, 12 give 2 and 24 give 4.
                int cores = Math.Max(1, Environment.ProcessorCount / 6);
                logger.Info(string.Format("Processor count : {0} parallel thread : {1}", Environment.ProcessorCount, cores));
                // The index is built once before the loop and passed to every Scanfile call.
                // Per-KB CBS and registry lookups therefore go through it instead of the per-call
                // SysUtility paths.
                var cbs = CbsIndex.Build(logger);
                CbsIndex.VerifyAgainstLiveRead(logger, cbs);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                Parallel.ForEach(xmllisttoscan,
                                 new ParallelOptions {MaxDegreeOfParallelism = cores},
                                 patch =>
                                     {
                                         try
                                         {
                                             // Interlocked gives each file a unique 1-based index
                                             // even with several workers. The index follows the
                                             // order in which workers start files, not the list
                                             // order.
                                             int fileindex = Interlocked.Increment(ref filenumber);
                                             if (fileindex%processFilesInSlot == 0)
                                             {
                                                 // After a publish event, the first slot boundary
                                                 // skips its pause and sets the flag again; otherwise
                                                 // the worker sleeps before scanning.
                                                 if (sleeprequired)
                                                 {
                                                     Thread.Sleep(processFilesSleep);
                                                 }
                                                 else
                                                 {
                                                     sleeprequired = true;
                                                 }
                                             }
                                            
                                             // A listed file that no longer exists is only logged.
                                             // It gets no dsPatchScanData entry and is absent from
                                             // the saved results.
                                             if (File.Exists(patch.fileName))
                                             {
                                                 Scanfile(logger, fileindex, totalfiles, ref patch, cbs);
                                             }
                                             else
                                             {
                                                 logger.Info(string.Format(
                                                     "[{0:D5} of {1:D5}] File not found at given path : {2}", fileindex,
                                                     totalfiles, Path.GetFileName(patch.fileName)));
                                             }
                                         }
                                         catch (Exception ex)
                                         {
                                             // This catch stops one failing file from ending the
                                             // whole Parallel.ForEach.
                                             logger.Error("Error in Thread.", ex);
                                         }
                                     });
                sw.Stop();
                logger.Info(string.Format("Time Taken : {0}", sw.ElapsedMilliseconds));
                // Parallel.ForEach returns only after every worker has finished, so this event
                // follows the last file.
                OnListCompleted(sw.ElapsedMilliseconds);
                Logger.FlushPatchLog();
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("Error occured while processing 'ProcessAllXML' Error : {0}", ex.Message));
            }
        }

        /// <summary>
        /// Scans one file. It filters by category and definition timestamp, records an entry, and
        /// gathers installed evidence from the installed-list text, the CBS state, the registry and
        /// the targeting-info version. It evaluates the rules through ProcessXML unless the
        /// targeting-info check already says installed, then stores the final upper-cased status
        /// and handler data. Positive CBS, registry or targeting-info evidence overrides whatever
        /// status the rule evaluation produced.
        /// </summary>
        private void Scanfile(log4net.ILog logger, int filenumber, int totalfiles, ref PatchFile patch, CbsIndex cbs)
        {
            string filename = patch.fileName;
            string patchloggerfile = Path.GetFileNameWithoutExtension(filename) + ".log";

            var category = patch.category;
            var subkbs = patch.sub_kbids;

            // If the category list is empty, the element access here throws; the worker's catch
            // logs the exception.
            if (appliedcategories.Contains(category) || appliedcategories[0] == "*")
            {
                logger.Info(string.Format("[{0:D5} of {1:D5}] Scan start : {2}", filenumber, totalfiles,
                                           Path.GetFileName(filename)));

                // The package is created outside the try, so CheckPublishResult and the final log
                // line still have a package, with its default status, when loading or evaluation
                // fails.
                var up = new UpdatePackage();

                // The entry must exist before UpdatePatchStatus runs, because that method only
                // updates keys that are already present.
                var ret = CheckAndInsert(logger, patchloggerfile, filename);

                // CheckAndInsert returns true on every path, so in practice only the definition
                // timestamp decides whether the file is evaluated.
                if (ret && CheckDefinitionTimeStamp(logger, patch))
                {
                    // Removing the previous per-file log means each run's log describes only this
                    // scan.
                    Logger.DeletePatchLogFile(patchloggerfile);
                    try
                    {
                        Logger.WritePatchLog(patchloggerfile, level, "************************************************************************************************");
                        Logger.WritePatchLog(patchloggerfile, level,
                                                     string.Format("Checking for Patch file : {0}",
                                                                   Path.GetFileName(filename)));

                        var result = new Result();
                        
                        up.LoadFromXML(filename);
                        var prereqresult = new PreReqResult();
                        var bundledresult = new BundledResult();
                        
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("Load xml updateid : {0} isInstalled : {1} KBID : {2}", up.updateIdentity.UpdateId, up.isInstalled, up.kbArticleID));
                        // The value read from the XML, logged just above, is discarded and
                        // replaced by the result of the installed-list check.
                        up.isInstalled = IsPatchInstalled(up.updateType, up.kbArticleID, up.updateIdentity.UpdateId);
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("Check Installed List updateid : {0} isInstalled : {1}", up.updateIdentity.UpdateId, up.isInstalled));

                        // More reliable checks for patch installed status ------------->
                        
                        if (!string.IsNullOrEmpty(up.kbArticleID))
                        {
                            // Any CBS state that counts as installed also marks the package
                            // installed. The separate cbsInstalled flag forces the final status to
                            // Installed further down.
                            up.cbsInstalled = IsCBSInstalled(logger, up.kbArticleID, cbs);
                            up.isInstalled = up.isInstalled || up.cbsInstalled;

                            // The registry result is kept apart from isInstalled and is applied
                            // only as a final override.
                            up.regpatchInstalled = SearchInstalledPatches(logger, up.kbArticleID, cbs);
                        }

                        // Resetting to 0 puts the top-level ProcessXML call at level 1 in the
                        // per-file log.
                        level = 0;
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("Before scanning xml updateid : {0} isInstalled : {1}", up.updateIdentity.UpdateId, up.isInstalled));

                        
                        // When the targeting-info version already covers this package, rule
                        // evaluation is skipped entirely and the status is forced to Installed
                        // below, so result and bundledresult stay as created.
                        bool ispatchinstalled = CheckIfPatchInstalledOrNot(logger, up);
                        if(!ispatchinstalled)
                        {
                            if (bundleupdatescan)
                            {
                                ProcessXML(up, patchloggerfile, ref result, ref prereqresult, ref bundledresult);
                                Logger.WritePatchLog(patchloggerfile, level, "Completed Process xml for updateid : " + up.updateIdentity.UpdateId + " \r\n\tprereqresult: " + JsonConvert.SerializeObject(prereqresult) + " \r\n\tresult: " + JsonConvert.SerializeObject(result) + " \r\n\tbundledresult: " + JsonConvert.SerializeObject(bundledresult));
                            }
                            else
                            {
                                ProcessXML(up, patchloggerfile, ref result, ref prereqresult);
                                Logger.WritePatchLog(patchloggerfile, level, "Completed Process xml for updateid : " + up.updateIdentity.UpdateId + " \r\n\tprereqresult: " + JsonConvert.SerializeObject(prereqresult) + " \r\n\tresult: " + JsonConvert.SerializeObject(result));
                            }

                            Logger.WritePatchLog(patchloggerfile, level, string.Format("After scanning xml updateid : {0} isInstalled : {1}", up.updateIdentity.UpdateId, up.isInstalled));
                            
                            // result.Installed is passed as the second argument, so a Ready result
                            // counts as installed only when the rule evaluation itself set
                            // Installed.
                            up.patchStatus = GetPatchStatus(result, result.Installed);
                            Logger.WritePatchLog(patchloggerfile, level, string.Format("Updateid : {0} packageresult : {1} isInstalled : {2} cbsInstalled : {3}  PatchStatus : {4}", up.updateIdentity.UpdateId, JsonConvert.SerializeObject(result), up.isInstalled, up.cbsInstalled, up.patchStatus));
                            

                            // Sub-KBs are consulted only for a Ready package. They can turn it
                            // into Installed or PartiallyInstalled, or leave it Ready.
                            if (up.patchStatus == PatchStatus.Ready && patch.sub_kbids != null)
                            {
                                up.patchStatus = GetPatchStatus(logger, up, patch.sub_kbids, up.patchStatus, cbs);
                            }
                        }
                        // The three overrides all assign Installed, so their order does not
                        // matter. Any one of them wins over Ready, NotReady or a missing-file
                        // status.
                        if (up.cbsInstalled)
                            up.patchStatus = PatchStatus.Installed;

                        // Check patch installed status through registry --------------->
                        
                        if (up.regpatchInstalled)
                            up.patchStatus = PatchStatus.Installed;

                        if (ispatchinstalled)
                            up.patchStatus = PatchStatus.Installed;

                        // The stored status is the upper-cased enum name:
                        // PatchStatus.PartiallyInstalled becomes "PARTIALLYINSTALLED".
                        // GetPatchResult and monitorStatus must use this same form.
                        UpdatePatchStatus(patchloggerfile, Path.GetFileNameWithoutExtension(filename),
                                          up.patchStatus.ToString().ToUpperInvariant(), bundleupdatescan ? JsonConvert.SerializeObject(bundledresult.handlerData) : "");

                        Logger.WritePatchLog(patchloggerfile, level, "Completed Process xml for updateid : " + up.updateIdentity.UpdateId + " \r\n\tpatchstatus : " + up.patchStatus.ToString().ToUpperInvariant());
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("Updateid : {0} PatchStatus :  {1}", up.updateIdentity.UpdateId, up.patchStatus));

                        Logger.WritePatchLog(patchloggerfile, level, "************************************************************************************************");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(string.Format("Error scanning xml file {0} Error : '{1}' stack : {2}",
                                                   Path.GetFileName(filename), ex.Message, ex.StackTrace));
                    }

                    // This runs after the try, so a file whose evaluation threw still counts
                    // toward publishing if its current status is monitored.
                    CheckPublishResult(up, "");
                    logger.Info(string.Format("[{0:D5} of {1:D5}] Scan  over : {2} Status: {3} KB : {4} count : {5}",
                                              filenumber, totalfiles, Path.GetFileName(filename), up.patchStatus,
                                              up.kbArticleID, patchpublishcount));
                    
                }
                else
                {
                    logger.Info(string.Format("[{0:D5} of {1:D5}] Scan not required : {2}", filenumber, totalfiles,
                                              Path.GetFileName(filename)));
                }
            }
            else
            {
                
                // Files outside the category filter still get an "Unknown" entry, so they appear
                // in the saved results without being evaluated.
                CheckAndInsert(logger, patchloggerfile, filename);
                logger.Info(string.Format("[{0:D5} of {1:D5}] Category mismatch filecategory : {2} file : {3}", filenumber, totalfiles, category, Path.GetFileName(filename)));
            }                
        }

        /// <summary>
        /// Counts results whose upper-cased status is in monitorStatus. Once the count passes the
        /// threshold, it raises publistResult, clears sleeprequired so the next slot pause is
        /// skipped, restarts the count and doubles the threshold.
        /// </summary>
        private void CheckPublishResult(UpdatePackage upd, string remark)
        {
            if (monitorStatus != null)
            {
                if (monitorStatus.Contains(upd.patchStatus.ToString().ToUpperInvariant()))
                {
                    // Workers count under one lock, so no count or publish is lost or doubled.
                    lock (monitorStatus)
                    {
                        patchpublishcount++;

                        if (patchpublishcount > MAX_PATCHPUBLISH_COUNT)
                        {
                            OnPublistResult(this);
                            sleeprequired = false;
                            patchpublishcount = 0;
                            MAX_PATCHPUBLISH_COUNT *= 2;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refines a Ready status using the package's sub-KB list. Each entry is lower-cased with
        /// "kb" removed, so "KB5001" becomes "5001", and it counts as installed if the
        /// installed-list text or the CBS state says so. Entries that are blank, or empty after
        /// stripping, add nothing. With three sub-KBs of which two are installed, the result is
        /// PartiallyInstalled; all three give Installed, none give Ready, and an empty list keeps
        /// the current status.
        /// </summary>
        private PatchStatus GetPatchStatus(log4net.ILog logger, UpdatePackage upd, List<string> subkbs, PatchStatus curpatchStatus, CbsIndex cbs)
        {
            logger.Debug(string.Format("GetPatchstatus => updateid {0} current patchstatus : {1} subkbids {2}.",
                                       upd.updateIdentity, curpatchStatus, JsonConvert.SerializeObject(subkbs)));
            var retStatus = curpatchStatus;

            var allsubkbinstalled = true;
            var subpatchstatus = new List<KBResult>();

            foreach (var s in subkbs)
            {
                try
                {
                    if (!string.IsNullOrEmpty(s.Trim()))
                    {

                        // Replace removes every occurrence of "kb", not just a leading one.
                        var subkbid = s.ToLowerInvariant().Replace("kb", "");
                        var subkbinstalled = IsPatchInstalled(upd.updateType, subkbid, upd.updateIdentity.UpdateId);

                        if (!string.IsNullOrEmpty(subkbid))
                        {
                            subkbinstalled |= IsCBSInstalled(logger, subkbid, cbs);
                            try
                            {
                                subpatchstatus.Add(new KBResult()
                                    {
                                        kbid = s,
                                        isInstalled = subkbinstalled
                                    });
                            }
                            catch (Exception ex)
                            {
                                Logger.WritePatchLog("Patchscan.log", 1,
                                                             string.Format(
                                                                 "Error occured in GetPatchStatus (ignored, execution continues) : {0}",
                                                                 ex.Message));
                            }
                        }

                        // allsubkbinstalled only feeds the debug log; the decision below is taken
                        // from subpatchstatus.
                        allsubkbinstalled = allsubkbinstalled && subkbinstalled;
                        logger.Debug(string.Format("searching for sub kbid {0} status {1}.", s, allsubkbinstalled));
                    }
                }
                catch (Exception ex)
                {
                    Logger.WritePatchLog("Patchscan.log", 1,
                                                 string.Format("Error occured in GetPatchStatus (ignored, execution continues) : {0}",
                                                               ex.Message));
                }
            }

            // This branch is taken when every recorded entry is installed, which includes the case
            // of no entries at all. The inner Count check keeps an empty list from being reported
            // as Installed.
            if (subpatchstatus.FindAll(oe => oe.isInstalled).Count == subpatchstatus.Count)
            {
                if (subpatchstatus.Count > 0)
                    retStatus = PatchStatus.Installed;
            }
            else
            {
                if (subpatchstatus.FindAll(oe => oe.isInstalled).Count > 0)
                    retStatus = PatchStatus.PartiallyInstalled;
                if (subpatchstatus.FindAll(oe => oe.isInstalled).Count == 0)
                    retStatus = PatchStatus.Ready;
            }
            
            return retStatus;
        }

        /// <summary>
        /// Maps a result to a label by priority: Installed, then Ready or Installable, then
        /// FileMissing, then PrerequisiteFileMissing, and "NotReady" otherwise. A result with both
        /// Installed and FileMissing set therefore reads "Installed".
        /// </summary>
        private string GetResultString(Result result)
        {
            var strret = "NotReady";
            if (result.Installed)
            {
                strret = "Installed";
            }
            else if (result.Ready || result.Installable)
            {
                strret = "Ready";
            }
            else if (result.FileMissing)
            {
                strret = "FileMissing";
            }
            else if (result.PrerequisiteFileMissing)
            {
                strret = "PrerequisiteFileMissing";
            }
            return strret;
        }

        /// <summary>
        /// Turns the rule flags into a status. With Ready set: installed and installable gives
        /// Ready, installed but not installable gives Installed, not installed but installable
        /// gives Ready, and neither gives NotReady. Without Ready, the first of NotReady,
        /// FileMissing and PrerequisiteFileMissing that is set decides the status, and no flag at
        /// all gives Unknown.
        /// </summary>
        private PatchStatus GetPatchStatus(Result result, bool ispatchinstalled)
        {
            PatchStatus ret = PatchStatus.Unknown;
            if (result.Ready)
            {
                if (ispatchinstalled)
                {
                    ret = PatchStatus.Installed;
                    if (result.Installable)
                        ret = PatchStatus.Ready;
                }
                else
                {
                    if (result.Installable)
                        ret = PatchStatus.Ready;
                    else
                        ret = PatchStatus.NotReady;
                }
            }
            else if (result.NotReady)
                ret = PatchStatus.NotReady;
            else if (result.FileMissing)
                ret = PatchStatus.FileMissing;
            else if (result.PrerequisiteFileMissing)
                ret = PatchStatus.PrerequisiteFileMissing;

            return ret;
        }

        /// <summary>
        /// An empty kbid is replaced by "NONE" so the test below looks for "KBNONE"
        /// rather than a bare "KB".
        /// </summary>
        private bool IsPatchInstalled(PackageUpdateType packageupdatetype, string kbid, string uuid)
        {
            // With an installed list of "KB123;KB4567", kbid "123" matches, but "456" does not
            // because the next character is a digit. Regex.Escape keeps characters in kbid from
            // being read as pattern syntax.
            if (string.IsNullOrEmpty(kbid))
                kbid = "NONE";
            else
            {
                // KBs listed in defenderKBIds also need their update id, upper-cased, to be in
                // historyUpdates. Without it they are reported as not installed, even if the text
                // lists them.
                if (this.defenderKBIds != null)
                {
                    if (defenderKBIds.Contains(kbid))
                    {
                        if (historyUpdates.Contains(uuid.ToUpperInvariant()))
                            return packageupdatetype == PackageUpdateType.Software && System.Text.RegularExpressions.Regex.IsMatch(patchinstalledlist, "KB" + System.Text.RegularExpressions.Regex.Escape(kbid) + @"(?!\d)");

                        return false;
                    }
                }
            }
            // This looks for "KB" and the number, with no digit after it, in the installed-list
            // string that the caller supplied, and only Software updates can be reported
            // installed this way.
            return packageupdatetype == PackageUpdateType.Software && System.Text.RegularExpressions.Regex.IsMatch(patchinstalledlist, "KB" + System.Text.RegularExpressions.Regex.Escape(kbid) + @"(?!\d)");
        }

        /// <summary>
        /// Reads a single KB's CBS state directly through SysUtility, without an index.
        /// </summary>
        public bool IsCBSInstalled(log4net.ILog logger, string kbid)
        {
            return MapCBSState(logger, kbid, SysUtility.GetCBSInstalledState(logger, kbid));
        }

        /// <summary>
        /// Both paths end in MapCBSState, so an index lookup and a direct read are interpreted the
        /// same way.
        /// </summary>
        public bool IsCBSInstalled(log4net.ILog logger, string kbid, CbsIndex cbs)
        {
            if (cbs == null)
                return IsCBSInstalled(logger, kbid); // legacy scalar path
            return MapCBSState(logger, kbid, cbs.GetState(kbid));
        }

        /// <summary>
        /// Installed and Latest count as installed. Staged and Superseded also count, because the
        /// package completes after a restart. UninstallPending and every other state count as not
        /// installed. The log strips "KB" from kbid, so "123" and "KB123" both print as KB123, and
        /// a value with no enum member prints as its number.
        /// </summary>
        private bool MapCBSState(log4net.ILog logger, string kbid, long curstate)
        {
            bool ret = false;
            logger.Info("CBS Installed Status for KB" + kbid.Replace("KB","") + " is '" + ((CBS_STATE)curstate).ToString() + "'");

            if (curstate == (long)CBS_STATE.CBS_STATE_INSTALLED || curstate == (long)CBS_STATE.CBS_STATE_LATEST)
            {
                ret = true;
            }
            else if (curstate == (long)CBS_STATE.CBS_STATE_STAGED || curstate == (long)CBS_STATE.CBS_STATE_SUPERSEDED)
            {
                logger.Debug("Package will be completely installed after system reboot.");
                ret = true;
            }
            else if (curstate == (long)CBS_STATE.CBS_STATE_UNINSTALL_PENDING)
            {
                logger.Debug("Package will be completely uninstalled after system reboot.");
            }

            return ret;
        }

        /// <summary>
        /// Evaluates one package without bundled updates and returns its outcome through result.
        /// Category, detectoid and software packages already in their cache return the stored
        /// status at once. Otherwise prerequisites are evaluated first, and the applicability rules
        /// run only if none of them is NotReady; the rule outcome is then added to the prerequisite
        /// list. The package is Ready (software) or Installed (other types) when nothing is
        /// NotReady and every entry is installed, and NotReady otherwise. The outcome is stored in
        /// the matching cache.
        /// </summary>
        private void ProcessXML(UpdatePackage upd, string patchloggerfile, ref Result result, ref PreReqResult prereqresult)
        {

            // Every return path below lowers level again, so the level stays balanced across the
            // recursion.
            level++;
            Logger.WritePatchLog(patchloggerfile, level, "Processing xml file for updateid : " + upd.updateIdentity.UpdateId);

            Result appresult = null;

            // A cached category sets only Installed or NotReady. A category that is not yet cached
            // falls through to full evaluation.
            if (upd.updateType == PackageUpdateType.Category)
            {
                if (dsResultCategory.ContainsKey(upd.updateIdentity.UpdateId))
                {
                    var status = dsResultCategory[upd.updateIdentity.UpdateId].status;
                    result.Installed = status.ToUpperInvariant() == "INSTALLED";
                    result.NotReady = status.ToUpperInvariant() == "NOTREADY";
                    level--;
                    return;
                }
            }

            if (upd.updateType == PackageUpdateType.Detectoid)
            {
                if (dsResultDetectoid.ContainsKey(upd.updateIdentity.UpdateId))
                {
                    appresult = new Result();
                    var status = dsResultDetectoid[upd.updateIdentity.UpdateId];
                    // The chained assignment writes the cached status into both the caller's
                    // result and a local result that is discarded on return.
                    result.Installed = appresult.Installed = (status.ToUpperInvariant() == "INSTALLED");
                    result.NotReady = appresult.NotReady = (status.ToUpperInvariant() == "NOTREADY");
                    level--;
                    return;
                }
            }

            if (upd.updateType == PackageUpdateType.Software)
            {
                // A cached software status of "READY" also restores the stored installable flag;
                // "INSTALLED" and "NOTREADY" set only their own flag.
                if (dsResultPrerequisite.ContainsKey(upd.updateIdentity.UpdateId))
                {
                    appresult = new Result();
                    
                    var pr = dsResultPrerequisite[upd.updateIdentity.UpdateId];
                    var status = pr.status;
                    result.Installed = appresult.Installed = (status.ToUpperInvariant() == "INSTALLED");
                    result.NotReady = appresult.NotReady = (status.ToUpperInvariant() == "NOTREADY");
                    if (status.ToUpperInvariant() == "READY")
                    {
                        result.Ready = appresult.Ready = true;
                        result.Installable = pr.isInstallable;
                    }
                    level--;
                    return;
                }
            }
            
            var notready = false;
            if (upd.nodeRelationships != null)
            {
                ProcessRelationShips(upd.nodeRelationships, patchloggerfile, ref prereqresult);
                Logger.WritePatchLog(patchloggerfile, level, "Completed relationships for updateid : " + upd.updateIdentity.UpdateId + " result : " + JsonConvert.SerializeObject(prereqresult));
                
                // A single NotReady prerequisite is enough to skip the applicability rules.
                foreach (var item in prereqresult.Result)
                {
                    if (item.NotReady)
                        notready = true;
                }
            }


            if (!notready)
            {
                if (upd.nodeApplicabilityRules != null)
                {
                    appresult = ProcessApplicabilityRule(upd.nodeApplicabilityRules, patchloggerfile);
                    Logger.WritePatchLog(patchloggerfile, level, "Completed ApplicabilityRule for updateid : " + upd.updateIdentity.UpdateId + " result : " + JsonConvert.SerializeObject(appresult));
                    
                    // Adding the rule outcome here makes the all-installed test below also require
                    // the package's own IsInstalled rule to hold.
                    prereqresult.Result.Add(appresult);
                }
            }

            bool allinstalled = true;
            foreach (var item in prereqresult.Result)
            {
                if (!item.Installed)
                    allinstalled = false;
            }
            // Example: a software package with two installed prerequisites and an IsInstalled rule
            // that evaluates to 1 becomes Ready. If that rule evaluates to 0, the package becomes
            // NotReady, because the rule outcome is one of the entries tested.
            if (appresult != null)
            {
                if (appresult.NotReady || prereqresult.Result.Find(oe => oe.NotReady) != null)
                    result.NotReady = true;
                else
                {
                    if (allinstalled)
                    {
                        if (upd.updateType == PackageUpdateType.Software)
                            result.Ready = true;
                        else
                            result.Installed = true;
                    }
                    else
                        result.NotReady = true;
                }
            }
            else
            {
                if (prereqresult.Result.Find(oe => oe.NotReady) != null)
                    result.NotReady = true;
                else
                {
                    if (allinstalled)
                    {
                        if (upd.updateType == PackageUpdateType.Software)
                            result.Ready = true;
                        else
                            result.Installed = true;
                    }
                    else
                        result.NotReady = true;
                }
            }

            // A category is cached only when its applicability rules ran, as Installed or NotReady
            // taken from the rule outcome rather than from result. Detectoids and software are
            // cached from result, software as Installed, Ready or NotReady.
            if (upd.updateType == PackageUpdateType.Category)
            {
                if (appresult != null)
                    InsertCategoryResult(patchloggerfile, upd.updateIdentity.UpdateId, upd.categoryType,
                                         appresult.Installed ? "Installed" : "NotReady");
            }

            if (upd.updateType == PackageUpdateType.Detectoid)
            {
                if (result != null)
                    InsertDetectoidResult(patchloggerfile, upd.updateIdentity.UpdateId, (result.Installed ? "Installed" : "NotReady"));
            }

            if (upd.updateType == PackageUpdateType.Software)
            {
                if (result != null)
                    InsertPrerequisiteResult(patchloggerfile, upd.updateIdentity.UpdateId, (result.Installed ? "Installed" : result.Ready ? "Ready" : "NotReady"), result.Installable);
            }
            level--;
        }

        /// <summary>
        /// Bundled variant of ProcessXML, used by Scanfile and for bundled children. It differs
        /// from the plain overload in three ways. A cached software result also copies its stored
        /// handler data into bundledresult if none has been collected yet. When
        /// upd.isBundledUpdatesXML is set, the rule outcome goes to bundledresult instead of the
        /// prerequisite list. BundledUpdates children are evaluated: any NotReady child makes the
        /// package NotReady, and the children's installable flags decide Installable when there are
        /// no applicability rules.
        /// </summary>
        private void ProcessXML(UpdatePackage upd, string patchloggerfile, ref Result result, ref PreReqResult prereqresult, ref BundledResult bundledresult)
        {

            level++;
            Logger.WritePatchLog(patchloggerfile, level, "Processing xml file for updateid : " + upd.updateIdentity.UpdateId);

            Result appresult = null;

            if (upd.updateType == PackageUpdateType.Category)
            {
                if (dsResultCategory.ContainsKey(upd.updateIdentity.UpdateId))
                {
                    var status = dsResultCategory[upd.updateIdentity.UpdateId].status;
                    result.Installed = status.ToUpperInvariant() == "INSTALLED";
                    result.NotReady = status.ToUpperInvariant() == "NOTREADY";
                    level--;
                    return;
                }
            }

            if (upd.updateType == PackageUpdateType.Detectoid)
            {
                if (dsResultDetectoid.ContainsKey(upd.updateIdentity.UpdateId))
                {
                    appresult = new Result();
                    var status = dsResultDetectoid[upd.updateIdentity.UpdateId];
                    result.Installed = appresult.Installed = (status.ToUpperInvariant() == "INSTALLED");
                    result.NotReady = appresult.NotReady = (status.ToUpperInvariant() == "NOTREADY");
                    level--;
                    return;
                }
            }

            if (upd.updateType == PackageUpdateType.Software)
            {
                if (dsResultPrerequisite.ContainsKey(upd.updateIdentity.UpdateId))
                {
                    var pr = dsResultPrerequisite[upd.updateIdentity.UpdateId];
                    appresult = new Result();
                    
                    var status = pr.status;
                    result.Installed = appresult.Installed = (status.ToUpperInvariant() == "INSTALLED");
                    if (status.ToUpperInvariant() == "READY")
                    {
                        result.Ready = appresult.Ready = true;
                        result.Installable = pr.isInstallable;
                    }
                    result.NotReady = appresult.NotReady = (status.ToUpperInvariant() == "NOTREADY");
                    var hd = JsonConvert.DeserializeObject<HandlerData>( pr.handlerData);
                    // The first handler data collected wins: a cached child's data is copied only
                    // while both program and argument are still empty.
                    if (string.IsNullOrEmpty(bundledresult.handlerData.argument) && string.IsNullOrEmpty(bundledresult.handlerData.program))
                        bundledresult.handlerData =  hd;
                    level--;
                    return;
                }
            }
            
            var notready = false;
            // Starts true, so a package with no bundled children counts as installable when no
            // applicability rule sets the flag.
            var xbundled = true;
            if (upd.nodeRelationships != null)
            {
                ProcessRelationShips(upd.nodeRelationships, patchloggerfile, ref prereqresult);
                Logger.WritePatchLog(patchloggerfile, level, "Completed relationships for updateid : " + upd.updateIdentity.UpdateId + " result : " + JsonConvert.SerializeObject(prereqresult));
                foreach (var item in prereqresult.Result)
                {
                    if (item.NotReady)
                        notready = true;
                }
            }
            
            if (!notready)
            {
                if (upd.nodeApplicabilityRules != null)
                {
                    appresult = ProcessApplicabilityRule(upd.nodeApplicabilityRules, patchloggerfile);
                    Logger.WritePatchLog(patchloggerfile, level, "Completed ApplicabilityRule for updateid : " + upd.updateIdentity.UpdateId + " result : " + JsonConvert.SerializeObject(appresult));
                    
                    // A bundled child's rule outcome goes to bundledresult, so it is not part of
                    // the all-installed test over prerequisites.
                    if (upd.isBundledUpdatesXML)
                        bundledresult.Result.Add(appresult);
                    else
                        prereqresult.Result.Add(appresult);
                }

                if (upd.nodeBundledUpdates != null)
                {
                    ProcessBundledUpdate(upd.nodeBundledUpdates, patchloggerfile, ref bundledresult);
                    Logger.WritePatchLog(patchloggerfile, level, "++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++");
                    Logger.WritePatchLog(patchloggerfile, level, "Completed BundledUpdates for updateid : " + upd.updateIdentity.UpdateId + " result : " + JsonConvert.SerializeObject(bundledresult));

                    // Example: bundled children with Installable true and false give xbundled
                    // false. Any NotReady child also makes the package NotReady below.
                    foreach (var item in bundledresult.Result)
                    {
                        xbundled = xbundled && item.Installable;
                        if (item.NotReady)
                            notready = true;
                    }
                }
            }

            bool allinstalled = true;
            foreach (var item in prereqresult.Result)
            {
                if (!item.Installed)
                    allinstalled = false;
            }

            if (appresult != null)
            {
                // Unlike the plain overload, notready here also carries NotReady bundled children.
                if (appresult.NotReady || prereqresult.Result.Find(oe => oe.NotReady) != null || notready)
                    result.NotReady = true;
                else
                {
                    if (allinstalled)
                    {
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("appresult : {0}", upd.updateType));
                        // For a software package whose checks pass, Installable comes from its own
                        // IsInstallable rule and Installed from its IsInstalled rule, so the
                        // package can be both Ready and Installed.
                        result.Installable = appresult.Installable;
                        if (upd.updateType == PackageUpdateType.Software)
                        {
                            result.Ready = true;
                            result.Installed = appresult.Installed;
                        }
                        else
                            result.Installed = true;
                    }
                    else
                        result.NotReady = true;
                }
            }
            else
            {
                if (prereqresult.Result.Find(oe => oe.NotReady) != null || notready)
                    result.NotReady = true;
                else
                {
                    if (allinstalled)
                    {
                        Logger.WritePatchLog(patchloggerfile, level, string.Format("appresult is null : {0}", upd.updateType));
                        // Without applicability rules, installability is the AND of the bundled
                        // children's flags.
                        result.Installable = xbundled;

                        if (upd.updateType == PackageUpdateType.Software)
                            result.Ready = true;
                        else
                            result.Installed = true;
                    }
                    else
                        result.NotReady = true;
                }
            }

            if (upd.updateType == PackageUpdateType.Category)
            {
                if (appresult != null)
                    InsertCategoryResult(patchloggerfile, upd.updateIdentity.UpdateId, upd.categoryType,
                                         appresult.Installed ? "Installed" : "NotReady");
            }

            if (upd.updateType == PackageUpdateType.Detectoid)
            {
                if (result != null)
                    InsertDetectoidResult(patchloggerfile, upd.updateIdentity.UpdateId, (result.Installed ? "Installed" : "NotReady"));
            }

            if (upd.updateType == PackageUpdateType.Software)
            {
                // When no child supplied an argument, the package's own handler data replaces what
                // was collected, even if a child supplied a program. The result is stored as JSON
                // in the software cache, for later cache hits and for Scanfile.
                if(string.IsNullOrEmpty(bundledresult.handlerData.argument))
                    bundledresult.handlerData = upd.GetHandlerData();

                if (result != null)
                    InsertPrerequisiteResult(patchloggerfile, upd.updateIdentity.UpdateId,
                                             (result.Installed ? "Installed" : result.Ready ? "Ready" : "NotReady"),result.Installable, JsonConvert.SerializeObject(bundledresult.handlerData));
            }
            level--;
        }

        /// <summary>
        /// Only Prerequisites children are processed. Their entries are combined as AND by the
        /// callers, which treat any NotReady entry as blocking.
        /// </summary>
        private void ProcessRelationShips(XmlNode xnode, string patchloggerfile, ref PreReqResult prereqresult)
        {
            Logger.WritePatchLog(patchloggerfile, level,
                                         "Processing Relationship for file : " + Path.GetFileName(xnode.BaseURI));
            foreach (XmlNode childnode in xnode.ChildNodes)
            {
                if (childnode.LocalName == "Prerequisites")
                {
                    prereqresult.Operator = BAROperator.AND;
                    ProcessPrerequisites(childnode, patchloggerfile, ref prereqresult);
                    Logger.WritePatchLog(patchloggerfile, level, "Completed Prerequisites for file : " + Path.GetFileName(childnode.BaseURI) + " result : " + JsonConvert.SerializeObject(prereqresult));
                    

                }
            }
        }

        /// <summary>
        /// Evaluates each UpdateIdentity by loading the file whose path contains its UpdateID and
        /// running the plain ProcessXML on it with a fresh Result. A reference that resolves to no
        /// existing file adds a PrerequisiteFileMissing entry. An AtLeastOne group is evaluated as
        /// OR and collapsed into one entry by GetResult. Processing stops at the first NotReady
        /// entry, so later siblings are neither evaluated nor cached.
        /// </summary>
        private void ProcessPrerequisites(XmlNode xnode, string patchloggerfile, ref PreReqResult result)
        {
            Logger.WritePatchLog(patchloggerfile, level,
                                         "Processing Prerequisites for file : " + Path.GetFileName(xnode.BaseURI));
            bool notready = false;
            foreach (XmlNode childnode in xnode.ChildNodes)
            {
                if (childnode.LocalName == "UpdateIdentity")
                {
                    var o = new Result();
                    foreach (XmlAttribute attr in childnode.Attributes)
                    {
                        switch (attr.LocalName)
                        {
                            case "UpdateID":
                                // GetUpdateIdFile returns null when nothing matches, and
                                // File.Exists(null) is false, so that case also lands in the
                                // missing-file branch.
                                string file = GetUpdateIdFile(attr.InnerText);
                                if (File.Exists(file))
                                {
                                    var updatepackage = new UpdatePackage();
                                    updatepackage.LoadFromXML(file);
                                    
                                    var prereqresult = new PreReqResult();
                                    ProcessXML(updatepackage, patchloggerfile, ref o, ref prereqresult);
                                    result.Result.Add(o);
                                    Logger.WritePatchLog(patchloggerfile, level, "Completed Prerequisites for updateid : " + updatepackage.updateIdentity.UpdateId + " lastresult : " + JsonConvert.SerializeObject(o));
                                    Logger.WritePatchLog(patchloggerfile, level, "================================================================================================");
                                    if (o.NotReady)
                                        notready = true;
                                }
                                else
                                {
                                    o.PrerequisiteFileMissing = true;
                                    result.Result.Add(o);
                                }
                                break;
                        }
                    }
                }
                else if (childnode.LocalName == "AtLeastOne")
                {
                    var r = new PreReqResult() {Operator = BAROperator.OR};
                    ProcessAtleastOneRule(childnode, patchloggerfile, ref r);
                    Logger.WritePatchLog(patchloggerfile, level, "Completed AtleastOneRule for file : " + Path.GetFileName(childnode.BaseURI) + " result : " + JsonConvert.SerializeObject(r));
                    Logger.WritePatchLog(patchloggerfile, level, "================================================================================================");
                    var retresult = GetResult(r);
                    result.Result.Add(retresult);
                    if (retresult.NotReady)
                        notready = true;
                }
                if(notready)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Walks BundledUpdates the same way ProcessPrerequisites walks prerequisites. Children are
        /// loaded as bundled packages and evaluated with the bundled ProcessXML, and their
        /// non-empty handler fields are merged into result, a later child overwriting an earlier
        /// one. The walk also stops at the first NotReady child.
        /// </summary>
        private void ProcessBundledUpdate(XmlNode xnode, string patchloggerfile, ref BundledResult result)
        {
            Logger.WritePatchLog(patchloggerfile, level, "------------------------------------------------------------------------------------------------" );
            Logger.WritePatchLog(patchloggerfile, level,
                                         "Processing BundledUpdate for file : " + Path.GetFileName(xnode.BaseURI));
            var notready = false;
            foreach (XmlNode childnode in xnode.ChildNodes)
            {
                if (childnode.LocalName == "UpdateIdentity")
                {
                    var o = new Result();
                    foreach (XmlAttribute attr in childnode.Attributes)
                    {
                        switch (attr.LocalName)
                        {
                            case "UpdateID":
                                string file = GetUpdateIdFile(attr.InnerText);
                                if (File.Exists(file))
                                {
                                    var updatepackage = new UpdatePackage(true);
                                    updatepackage.LoadFromXML(file);
                                    var prereqresult = new PreReqResult();
                                    var buresult = new BundledResult();
                                    ProcessXML(updatepackage, patchloggerfile, ref o, ref prereqresult, ref buresult);
                                    UpdateHandlerData(buresult.handlerData, ref result);
                                    result.Result.Add(o);
                                    Logger.WritePatchLog(patchloggerfile, level, "Completed BundledUpdate for updateid : " + updatepackage.updateIdentity.UpdateId + " lastresult : " + JsonConvert.SerializeObject(o));
                                    Logger.WritePatchLog(patchloggerfile, level, "================================================================================================");
                                    if (o.NotReady)
                                        notready = true;
                                }
                                else
                                {
                                    o.PrerequisiteFileMissing = true;
                                    result.Result.Add(o);
                                }
                                break;
                        }
                    }
                }
                else if (childnode.LocalName == "AtLeastOne")
                {
                    var r = new BundledResult() {Operator = BAROperator.OR};
                    ProcessAtleastOneRule(childnode, patchloggerfile, ref r);
                    Logger.WritePatchLog(patchloggerfile, level, "Completed AtleastOneRule for file : " + Path.GetFileName(childnode.BaseURI) + " result : " + JsonConvert.SerializeObject(r));
                    Logger.WritePatchLog(patchloggerfile, level, "================================================================================================");
                    var retresult = GetResult(r);
                    result.Result.Add(retresult);
                    if (retresult.NotReady)
                        notready = true;
                }

                if (notready)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Copies program and argument from the package when they are non-empty, and reports
        /// whether either one was copied.
        /// </summary>
        private bool UpdateHandlerData(UpdatePackage upd, ref BundledResult result)
        {
            var ret = false;
            if (!string.IsNullOrEmpty(upd.program))
            {
                result.handlerData.program = upd.program;
                ret = true;
            }
            if (!string.IsNullOrEmpty(upd.argument))
            {
                result.handlerData.argument = upd.argument;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Only non-empty fields overwrite. With an existing program "a" and an incoming program ""
        /// with argument "x", the program stays "a" and the argument becomes "x".
        /// </summary>
        private void UpdateHandlerData(HandlerData hd, ref BundledResult result)
        {
            if (!string.IsNullOrEmpty(hd.program))
            {
                result.handlerData.program = hd.program;
            }
            if (!string.IsNullOrEmpty(hd.argument))
            {
                result.handlerData.argument = hd.argument;
            }
        }

        /// <summary>
        /// Collects the results of an AtLeastOne group for OR evaluation. It returns as soon as an
        /// evaluated alternative leaves o.Installed set, and the caller collapses the collected
        /// entries with GetResult.
        /// </summary>
        private void ProcessAtleastOneRule(XmlNode xnode, string patchloggerfile, ref PreReqResult arresult)
        {
            Logger.WritePatchLog(patchloggerfile, level, "Processing " + xnode.LocalName + " for file : " + Path.GetFileName(xnode.BaseURI) + ".");
            foreach (XmlNode childnode in xnode.ChildNodes)
            {
                // Get the keys from updateidentity and take that xml package from keys in hashtable or searching
                if (childnode.LocalName == "UpdateIdentity")
                {
                    var o = new Result();
                    foreach (XmlNode chnode in xnode.ChildNodes)
                    {
                        var updatepackage = new UpdatePackage();
                        if (chnode.LocalName == "UpdateIdentity")
                        {
                            foreach (XmlAttribute attr in chnode.Attributes)
                            {
                                switch (attr.LocalName)
                                {
                                    case "UpdateID":
                                        string file = GetUpdateIdFile(attr.InnerText);
                                        if (File.Exists(file))
                                        {
                                            var prereqresult = new PreReqResult();
                                            updatepackage.LoadFromXML(file);
                                            ProcessXML(updatepackage, patchloggerfile, ref o, ref prereqresult);
                                            arresult.Result.Add(o);
                                            Logger.WritePatchLog(patchloggerfile, level, "Processed AtleastOneRule for node updateid : " + updatepackage.updateIdentity.UpdateId + " lastresult : " + JsonConvert.SerializeObject(o));
                                            Logger.WritePatchLog(patchloggerfile, level, "================================================================================================");
                                        }
                                        else
                                        {
                                            o.PrerequisiteFileMissing = true;
                                            arresult.Result.Add(o);
                                        }
                                        break;
                                }
                            }
                        }
                        if (o.Installed)
                        {
                            Logger.WritePatchLog(patchloggerfile, level, "Installed found in AtleastOneRule at node : " + Path.GetFileName(updatepackage.updateIdentity.UpdateId) + " of file : " + Path.GetFileName(xnode.BaseURI) + " result : " + JsonConvert.SerializeObject(o) + " ");
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bundled form of the AtLeastOne walk. Each alternative is loaded as a bundled package and
        /// evaluated with the bundled ProcessXML into the shared arresult, and its handler data is
        /// merged into buresult. The walk returns once arresult.Installed is set.
        /// </summary>
        private void ProcessAtleastOneRule(XmlNode xnode, string patchloggerfile, ref BundledResult buresult)
        {
            Logger.WritePatchLog(patchloggerfile, level,
                                         "Processing Bundled Update " + xnode.LocalName + " for file : " +
                                         Path.GetFileName(xnode.BaseURI) + ".");
            var arresult = new Result();
            foreach (XmlNode childnode in xnode.ChildNodes)
            {
                // Get the keys from updateidentity and take that xml package from keys in hashtable or searching
                var updatepackage = new UpdatePackage(true);
                if (childnode.LocalName == "UpdateIdentity")
                {
                    foreach (XmlAttribute attr in childnode.Attributes)
                    {
                        switch (attr.LocalName)
                        {
                            case "UpdateID":
                                string file = GetUpdateIdFile(attr.InnerText);
                                if (File.Exists(file))
                                {
                                    var prereqresult = new PreReqResult();
                                    var bundledresult = new BundledResult();
                                    updatepackage.LoadFromXML(file);
                                    ProcessXML(updatepackage, patchloggerfile, ref arresult, ref prereqresult,
                                               ref bundledresult);
                                    UpdateHandlerData(bundledresult.handlerData, ref buresult);
                                    buresult.Result.Add(arresult);
                                    Logger.WritePatchLog(patchloggerfile, level,
                                                                 "Processed Bundled Update AtleastOneRule for node updateid : " +
                                                                 updatepackage.updateIdentity.UpdateId +
                                                                 " lastresult : " + JsonConvert.SerializeObject(arresult));
                                    Logger.WritePatchLog(patchloggerfile, level, "================================================================================================");
                                }
                                else
                                {
                                    arresult.PrerequisiteFileMissing = true;
                                    buresult.Result.Add(arresult);
                                }
                                break;
                        }
                    }
                }
                if (arresult.Installed)
                {
                    Logger.WritePatchLog(patchloggerfile, level,
                                                 "Installed found in  Bundled Update AtleastOneRule at node : " +
                                                 Path.GetFileName(updatepackage.updateIdentity.UpdateId) +
                                                 " of file : " + Path.GetFileName(xnode.BaseURI) + " result : " +
                                                 JsonConvert.SerializeObject(arresult) + " ");
                    return;
                }
            }
        }



        /// <summary>
        /// Evaluates the IsInstalled and IsInstallable children of an ApplicabilityRules node, each
        /// with a fresh ARResult whose NONE operator combines its rules as AND. Installed is true
        /// only when IsInstalled exists and evaluates to 1. Installable is assigned only when
        /// IsInstallable exists; otherwise it keeps the Result default.
        /// </summary>
        private Result ProcessApplicabilityRule(XmlNode xnode, string patchloggerfile)
        {
            Logger.WritePatchLog(patchloggerfile, level,
                                         "Processing ApplicabilityRule for file : " + Path.GetFileName(xnode.BaseURI));

            var result = new Result();
            ARResult arresult = null;
            int isinstalled = -1;
            int isinstallable = 1;
            foreach (XmlNode childnode in xnode.ChildNodes)
            {
                if (childnode.LocalName == "IsInstalled")
                {
                    arresult = new ARResult();
                    arresult.Operator = BAROperator.NONE;
                    isinstalled = ProcessIsInstalled(childnode, patchloggerfile, ref arresult);
                    Logger.WritePatchLog(patchloggerfile, level, "Completed IsInstalled for file : " + Path.GetFileName(childnode.BaseURI) + " result : " + JsonConvert.SerializeObject(arresult));
                    
                }
                else if (childnode.LocalName == "IsInstallable")
                {
                    isinstallable = -1;
                    arresult = new ARResult();
                    arresult.Operator = BAROperator.NONE;
                    isinstallable = ProcessIsInstalled(childnode, patchloggerfile, ref arresult);
                    Logger.WritePatchLog(patchloggerfile, level, "Completed IsInstallable for file : " + Path.GetFileName(childnode.BaseURI) + " result : " + JsonConvert.SerializeObject(arresult));
                    result.Installable = isinstallable == 1;
                    

                }
            }
            result.Installed = isinstalled == 1;
            return result;
        }

        /// <summary>
        /// Recursively evaluates a rule node to 1 or 0. The lar: And, Or, True, False and Not
        /// children recurse with their own operator and add their value to result.AppRuleResult.
        /// The bar:, cbsar:, mar:/msiar:, product-release and device-attribute leaves add their own
        /// outcome through the Verify methods. Unrecognized children are logged and add nothing, so
        /// under AND they do not block and under OR they do not satisfy.
        /// </summary>
        private int ProcessIsInstalled(XmlNode xnode, string patchloggerfile, ref ARResult result)
        {
            Logger.WritePatchLog(patchloggerfile, level,
                                         "Processing " + xnode.LocalName + " for file : " +
                                         Path.GetFileName(xnode.BaseURI));
            int ret = -1;

            var isInstallable = xnode.LocalName.Contains("IsInstallable");

            foreach (XmlNode childnode in xnode.ChildNodes)
            {
                if (childnode.Name == "#comment")
                {

                }
                else if (childnode.Name.Contains("lar:"))
                {
                    var newarresult = new ARResult();
                    if (childnode.LocalName == "And")
                    {
                        newarresult.Operator = BAROperator.AND;
                        result.AppRuleResult.Add(ProcessIsInstalled(childnode, patchloggerfile, ref newarresult));
                    }
                    else if (childnode.LocalName == "Or")
                    {
                        newarresult.Operator = BAROperator.OR;
                        result.AppRuleResult.Add(ProcessIsInstalled(childnode, patchloggerfile, ref newarresult));
                    }
                    else if (childnode.LocalName == "True")
                    {
                        newarresult.Operator = BAROperator.TRUE;
                        result.AppRuleResult.Add(ProcessIsInstalled(childnode, patchloggerfile, ref newarresult));
                    }
                    else if (childnode.LocalName == "False")
                    {
                        newarresult.Operator = BAROperator.FALSE;
                        result.AppRuleResult.Add(ProcessIsInstalled(childnode, patchloggerfile, ref newarresult));
                    }
                    else if (childnode.LocalName == "Not")
                    {
                        newarresult.Operator = BAROperator.NOT;
                        result.AppRuleResult.Add(ProcessIsInstalled(childnode, patchloggerfile, ref newarresult));
                    }
                    else
                    {
                        Logger.WriteBARLog("Logical Applicability rule " + childnode.LocalName + " not found file " +
                                           Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
                    }
                }
                else if (childnode.Name.Contains("bar:"))
                {
                    VerifyBasicApplicabilityRule(childnode, patchloggerfile, ref result);
                }
                else if (childnode.Name.Contains("cbsar:"))
                {
                    VerifyCBSApplicabilityRule(childnode, patchloggerfile, ref result);
                }
                else if (childnode.Name.Contains("mar:"))
                {
                    VerifyMSIApplicabilityRule(childnode, patchloggerfile, ref result);
                    // Only MSI rules short-circuit: under OR, once any 1 has been collected, the
                    // remaining children are skipped.
                    if (result.Operator == BAROperator.OR)
                    {
                        if (result.AppRuleResult.Contains(1))
                        {
                            break;
                        }
                    }
                }
                else if (childnode.Name.Contains("msiar:"))
                {
                    VerifyMSIApplicabilityRule(childnode, patchloggerfile, ref result);
                    if (result.Operator == BAROperator.OR)
                    {
                        if (result.AppRuleResult.Contains(1))
                        {
                            break;
                        }
                    }
                }
                else if (childnode.Name.Contains("ProductReleaseVersion") || childnode.Name.Contains("ProductReleaseInstalled"))
                {
                    VerifyProductRelease(childnode, patchloggerfile, ref result);
                }
                else if (childnode.Name.Contains("DeviceAttribute"))
                {
                    VerifyDeviceAttribute(childnode, patchloggerfile, ref result);
                }
                else
                {
                    Logger.WriteBARLog(string.Format("IsInstalled {0} node not processed in file {1} nodexml : {2}.",
                                                     childnode, Path.GetFileName(xnode.BaseURI), xnode.OuterXml));
                }
            }

            // With entries of 0 or 1, the list [1, 0, 1] gives 0 under AND and NONE, 1 under OR,
            // and 0 under NOT. An empty list gives 1 under AND or NONE and 0 under OR, so an empty
            // And holds and an empty Or fails; an empty Not gives 1.
            if (result.Operator == BAROperator.AND || result.Operator == BAROperator.NONE)
            {
                int appret = 1;
                foreach (var r in result.AppRuleResult)
                {
                    appret = appret & r;
                }
                if (appret == 0)
                {
                    ret = 0;
                }
                else
                {
                    ret = 1;
                }
            }

            if (result.Operator == BAROperator.OR)
            {
                int appret = 0;
                foreach (var r in result.AppRuleResult)
                {
                    appret = appret | r;
                }
                if (appret == 0)
                    ret = 0;
                else
                    ret = 1;
            }

            // TRUE and FALSE ignore their children's values, although the children are still
            // evaluated and logged.
            if (result.Operator == BAROperator.TRUE)
            {
                ret = 1;
            }
            
            if (result.Operator == BAROperator.FALSE)
            {
                ret = 0;
            }

            if (result.Operator == BAROperator.NOT)
            {
                int appret = 0;
                foreach (var r in result.AppRuleResult)
                {
                    appret = appret | r;
                }
                if (appret == 0)
                    ret = 1;
                else
                    ret = 0;
            }

            Logger.WritePatchLog(patchloggerfile, level, string.Format("Return : {0} Result : {1} at xnode : {2}", ret, JsonConvert.SerializeObject(result), GetInnerXML(xnode.InnerXml)));

            return ret;
        }

        /// <summary>
        /// Log lines keep at most the first 200 characters of the node's inner XML.
        /// </summary>
        private string GetInnerXML(string innerxml)
        {
            string ret = innerxml;
            if (innerxml.Length > 200)
                ret = ret.Substring(0, 200);
            return ret;
        }

        /// <summary>
        /// Dispatches a bar: leaf to the class that checks it, and each check adds its outcome to
        /// arresult.AppRuleResult. Processor and WindowsVersion rules compare a new object built
        /// from the snapshot taken at construction. MuiInstalled always adds 1, and an unknown name
        /// is logged and adds nothing.
        /// </summary>
        private void VerifyBasicApplicabilityRule(XmlNode xnode, string patchloggerfile, ref ARResult arresult)
        {
            Logger.WritePatchLog(patchloggerfile, level,
                                         "Processing BasicApplicabiltyRule for file : " + Path.GetFileName(xnode.BaseURI));
            switch (xnode.LocalName)
            {
                case "WindowsVersion":

                    var sysWindowsVersion = new WindowsVersion(sys.MajorVersion, sys.MinorVersion, sys.BuildNumber,
                                                               sys.Revision, sys.ServicePackMajor, sys.ServicePackMinor,
                                                               sys.AllSuitesMustBePresent, sys.SuiteMask,
                                                               sys.ProductType);
                    sysWindowsVersion.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;
                case "Processor":
                    // The local variable shadows the field, so this. is needed to read the
                    // snapshot.
                    var sysprocessor = new Processor(this.sysprocessor.Architecture, this.sysprocessor.Level,
                                                     this.sysprocessor.Revision);
                    sysprocessor.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;
                case "RegDword":
                    var regdword = new RegDword(xnode);
                    regdword.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;
                case "RegSz":
                    var regsz = new RegSz(xnode);
                    regsz.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;
                case "RegExpandSz":
                    var regExpandSz = new RegExpandSz(xnode);
                    regExpandSz.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;
                case "RegKeyExists":
                    var regkeyExists = new RegKeyExist(xnode);
                    regkeyExists.GetResult(patchloggerfile, level, ref arresult);
                    break;
                case "RegValueExists":
                    var regValueExists = new RegValueExists(xnode);
                    regValueExists.GetResult(patchloggerfile, level, ref arresult);
                    break;
                case "RegSzToVersion":
                    var regSzToVersion = new RegSzToVersion(xnode);
                    regSzToVersion.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;
                case "RegKeyLoop":
                    var regKeyLoop = new RegKeyLoop(xnode);
                    regKeyLoop.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;
                case "WmiQuery":
                    var wmiQuery = new WmiQuery(xnode);
                    wmiQuery.GetResult(patchloggerfile, level, ref arresult);
                    break;
                case "FileVersion":
                    var fileVersion = new FileVersion(xnode);
                    fileVersion.Compare(patchloggerfile, level, ref arresult);
                    break;
                case "FileExists":
                    var fileExists = new FileExists(xnode);
                    fileExists.Compare(patchloggerfile, level, ref arresult);
                    break;
                case "FileModified":
                    var fileModified = new FileModified(xnode);
                    fileModified.Compare(patchloggerfile, level, ref arresult);
                    break;
                case "FileExistsPrependRegSz":
                    var fileExistsPrependRegSz = new FileExistsPrependRegSz(xnode);
                    fileExistsPrependRegSz.Compare(patchloggerfile, level, ref arresult);
                    break;
                case "FileVersionPrependRegSz":
                    var fileVersionPrependRegSz = new FileVersionPrependRegSz(xnode);
                    fileVersionPrependRegSz.Compare(patchloggerfile, level, ref arresult);
                    break;
                case "FileSize":
                    var fileSize = new FileSize(xnode);
                    fileSize.Compare(patchloggerfile, level, ref arresult);
                    break;
                case "FileVersionEx":
                    var filevex = new FileVersionEx(xnode);
                    filevex.Compare(patchloggerfile, level, ref arresult);
                    break;
                case "WindowsLanguage":
                    var winlang = new WindowsLanguage(sys.WindowsLanguage);
                    winlang.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;
                case "LicenseDword":
                    var policyOptions = new PolicyOptions(xnode);
                    policyOptions.Compare(patchloggerfile, level, ref arresult);
                    break;
                case "MuiInstalled":
                    arresult.AppRuleResult.Add(1);
                    break;
                default:
                    Logger.WriteBARLog("Verify BAR not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " +
                                       xnode.OuterXml + ".");
                    break;
            }
            Logger.WritePatchLog(patchloggerfile, level, "BasicApplicabiltyRule node " + xnode.LocalName + " result : " + JsonConvert.SerializeObject(arresult));
        }

        /// <summary>
        /// Finds the first path that contains the id, ignoring case, across full paths. Id "abc"
        /// matches "...\ABC.xml" and also any path whose folder name contains it. Returns null when
        /// nothing matches.
        /// </summary>
        private string GetUpdateIdFile(string updateid)
        {
            return allfiles.Where(x => x.ToUpperInvariant().Contains(updateid.ToUpperInvariant())).FirstOrDefault();
        }

        /// <summary>
        /// Collapses a group of entries into one result. AND takes the first of
        /// PrerequisiteFileMissing, FileMissing and NotReady found in any entry; otherwise it sets
        /// Installed if every entry is installed, and sets no flag if any entry is not. An empty
        /// AND group counts as Installed. OR is Installed if any entry is installed, else NotReady
        /// if every entry is NotReady, so an empty OR group is NotReady. TRUE gives Ready, FALSE
        /// gives NotReady, and NOT leaves every flag false.
        /// </summary>
        private Result GetResult(PreReqResult prereqresult)
        {
            var ret = new Result();
            switch (prereqresult.Operator)
            {
                case BAROperator.FALSE:
                    ret.NotReady = true;
                    break;

                case BAROperator.TRUE:
                    ret.Ready = true;
                    break;

                case BAROperator.AND:

                    if (prereqresult.Result.Find(oe => oe.PrerequisiteFileMissing) != null)
                        ret.PrerequisiteFileMissing = true;
                    else if (prereqresult.Result.Find(oe => oe.FileMissing) != null)
                        ret.FileMissing = true;
                    else if (prereqresult.Result.Find(oe => oe.NotReady) != null)
                        ret.NotReady = true;
                    else
                    {
                        bool res = true;
                        foreach (var pr in prereqresult.Result)
                        {
                            if (!pr.Installed)
                            {
                                res = false;
                                break;
                            }
                        }

                        if (res)
                            ret.Installed = true;
                    }
                    break;

                case BAROperator.OR:
                    if (prereqresult.Result.Find(oe => oe.Installed) != null)
                        ret.Installed = true;
                    else
                    {
                        bool res = true;
                        foreach (var pr in prereqresult.Result)
                        {
                            if (!pr.NotReady)
                            {
                                res = false;
                                break;
                            }
                        }

                        if (res)
                            ret.NotReady = true;
                    }
                    break;
                
                case BAROperator.NOT:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Works like the prerequisite form, except that TRUE also sets Installable and OR checks
        /// two things independently. Any installed entry sets Installed, and any installable entry
        /// sets Ready and Installable; only when no entry is installable can an all-NotReady group
        /// become NotReady. One installed entry plus one installable entry therefore give
        /// Installed, Ready and Installable together.
        /// </summary>
        private Result GetResult(BundledResult buresult)
        {
            var ret = new Result();
            switch (buresult.Operator)
            {
                case BAROperator.FALSE:
                    ret.NotReady = true;
                    break;

                case BAROperator.TRUE:
                    ret.Ready = true;
                    ret.Installable = true;
                    break;

                case BAROperator.AND:

                    if (buresult.Result.Find(oe => oe.PrerequisiteFileMissing) != null)
                        ret.PrerequisiteFileMissing = true;
                    else if (buresult.Result.Find(oe => oe.FileMissing) != null)
                        ret.FileMissing = true;
                    else if (buresult.Result.Find(oe => oe.NotReady) != null)
                        ret.NotReady = true;
                    else
                    {
                        bool res = true;
                        foreach (var pr in buresult.Result)
                        {
                            if (!pr.Installed)
                            {
                                res = false;
                                break;
                            }
                        }

                        if (res)
                            ret.Installed = true;
                    }
                    break;

                case BAROperator.OR:
                    if (buresult.Result.Find(oe => oe.Installed) != null)
                        ret.Installed = true;
                    if (buresult.Result.Find(oe => oe.Installable) != null)
                    {
                        ret.Ready = true;
                        ret.Installable = true;
                    }
                    else
                    {
                        bool res = true;
                        foreach (var pr in buresult.Result)
                        {
                            if (!pr.NotReady)
                            {
                                res = false;
                                break;
                            }
                        }

                        if (res)
                            ret.NotReady = true;
                    }
                    break;
                case BAROperator.NOT:
                    break;
            }
            return ret;
        }

        private void CreateCategoryResultData()
        {
            dsResultCategory = new ConcurrentDictionary<string, CategoryDetail>();
        }

        private void CreateDetectoidResultData()
        {
            dsResultDetectoid = new ConcurrentDictionary<string, string>();
        }

        private void CreatePrerequisitesResultData()
        {
            dsResultPrerequisite = new ConcurrentDictionary<string, PrerequisitesDetail>();
        }



        
        private void CreatePatchScanData()
        {
            dsPatchScanData = new ConcurrentDictionary<string, PatchDetail>();
        }

        /// <summary>
        /// The first write wins: an existing key is left untouched, and TryAdd returning false when
        /// another worker adds the same key in between is ignored. After that, statuses change only
        /// through UpdatePatchStatus.
        /// </summary>
        private void InsertPatchScanData(string patchloggerfile, string updateID, string filepath, string directory, string status, string kbid, long creationDate, string supersedes)
        {
            try
            {
                if (!dsPatchScanData.ContainsKey(updateID))
                {
                    dsPatchScanData.TryAdd(updateID, new PatchDetail() {status = status, filepath = filepath, directory = directory, creationDate = creationDate, kbid = kbid, supersedes = supersedes});
                }
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog(patchloggerfile, level, "Error : " + ex.Message + " occured while InsertPatchScanData.");
            }
        }

        /// <summary>
        /// Follows the same first-write rule as the other caches; the category type is stored with
        /// the status.
        /// </summary>
        private void InsertCategoryResult(string patchloggerfile, string updateID, string categorytype, string status)
        {
            try
            {
                if (!dsResultCategory.ContainsKey(updateID))
                {
                    dsResultCategory.TryAdd(updateID, new CategoryDetail() { CategoryType = categorytype, status = status });
                }
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog(patchloggerfile, level, "Error : " + ex.Message + " occured while InsertCategoryResult.");
            }
        }

        /// <summary>
        /// Stores the bare status string; ProcessXML upper-cases it when reading it back.
        /// </summary>
        private void InsertDetectoidResult(string patchloggerfile, string updateID, string status)
        {
            try
            {
                
                if (!dsResultDetectoid.ContainsKey(updateID))
                {
                    dsResultDetectoid.TryAdd(updateID, status);
                }
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog(patchloggerfile, level, "Error : " + ex.Message + " occured while InsertDetectoidResult.");
            }
        }

        /// <summary>
        /// The plain ProcessXML leaves handlerdata at its empty default, while the bundled one
        /// passes serialized handler data. As with the other caches, an existing key is not
        /// replaced.
        /// </summary>
        private void InsertPrerequisiteResult(string patchloggerfile, string updateID, string status, bool isinstallable = true, string handlerdata="")
        {
            try
            {
                if (!dsResultPrerequisite.ContainsKey(updateID))
                {
                    dsResultPrerequisite.TryAdd(updateID, new PrerequisitesDetail() { status = status, handlerData = handlerdata, isInstallable = isinstallable });
                }
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog(patchloggerfile, level, "Error : " + ex.Message + " occured while InsertPrerequisiteResult.");
            }
        }

        /// <summary>
        /// Changes only keys that CheckAndInsert created. The status and handler data are written
        /// into the stored PatchDetail object, and an empty handlerdata replaces any earlier value.
        /// </summary>
        private void UpdatePatchStatus(string patchloggerfile, string updateID, string status, string handlerdata = "")
        {
            try
            {
                PatchDetail pd = null;
                if (dsPatchScanData.TryGetValue(updateID, out pd))
                {
                    dsPatchScanData[updateID].status = status;
                    dsPatchScanData[updateID].handlerData = handlerdata;
                }
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog(patchloggerfile, level, "Error : " + ex.Message + " occured while UpdatePatchStatus.");
            }
        }

        /// <summary>
        /// Sets the value attribute of the first node that matches the XPath and saves the
        /// document. If nothing matches, or the match has no such attribute, the call throws.
        /// </summary>
        private void UpdateXML(string filepath, string nodename, object value)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filepath);
            doc.SelectSingleNode(nodename).Attributes["value"].Value = Convert.ToString(value);
            doc.Save(filepath);
        }

        private void InsertXML(string filepath, string nodename)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filepath);
            doc.SelectSingleNode(nodename);
            doc.Save(filepath);
        }

        /// <summary>
        /// Builds an XPath of the form descendant::table[column='value'], for example
        /// "descendant::Row[Id='5']". It sets the text of every child named columnname in the first
        /// matching row, and saves the file even when nothing matched. Errors are logged to
        /// Patchscan.log.
        /// </summary>
        public void TestInsertUpdate(string filepath, string tablename, string wherecolumnname, string wherecolumnvalue, string columnname, string value)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filepath);
                XmlNode root = doc.DocumentElement;
                var nodes = root.SelectNodes("descendant::" + tablename + "[" + wherecolumnname + "='" + wherecolumnvalue + "']");
                if (nodes.Count > 0)
                {
                    var rowentry = nodes[0];
                    foreach (XmlNode node in rowentry.ChildNodes)
                    {
                        if (node.LocalName == columnname)
                        {
                            node.InnerText = value;
                        }
                    }
                }
                doc.Save(filepath);
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog("Patchscan.log", level, "Error : " + ex.Message + " occured while TestInsertUpdate.");
            }
        }

        /// <summary>
        /// For cbsar: leaves, CbsPackageInstalledByIdentity is checked by its own class, while
        /// CbsPackageInstalled and CbsPackageInstallable always add 1. Unknown names add nothing.
        /// </summary>
        private void VerifyCBSApplicabilityRule(XmlNode xnode, string patchloggerfile, ref ARResult arresult)
        {
            Logger.WritePatchLog(patchloggerfile, level, "Processing CBSApplicabilityRule for file : " + Path.GetFileName(xnode.BaseURI));
            switch (xnode.LocalName)
            {
                case "CbsPackageInstalledByIdentity":

                    var cbspkgbyIden = new CbsPackageInstalledByIdentity(xnode);
                    cbspkgbyIden.GetResult(ref arresult);
                    break;

                case "CbsPackageInstalled":
                    arresult.AppRuleResult.Add(1);
                    break;

                case "CbsPackageInstallable":
                    arresult.AppRuleResult.Add(1);
                    break;

                default:
                    Logger.WriteBARLog("Verify CBS not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " +
                                       xnode.OuterXml + ".");
                    break;
            }
            Logger.WritePatchLog(patchloggerfile, level, "CBSApplicabilityRule node " + xnode.LocalName + " result : " + JsonConvert.SerializeObject(arresult));
        }

        /// <summary>
        /// mar: and msiar: leaves share this dispatch. Each known rule adds its own outcome, and
        /// unknown names are logged without adding anything.
        /// </summary>
        private void VerifyMSIApplicabilityRule(XmlNode xnode, string patchloggerfile, ref ARResult arresult)
        {
            Logger.WritePatchLog(patchloggerfile, level, "Processing MSIApplicabilityRule for file : " + Path.GetFileName(xnode.BaseURI));
            switch (xnode.LocalName)
            {
                case "MsiProductInstalled":
                    var msiProductInstalled = new MsiProductInstalled(xnode);
                    msiProductInstalled.GetResult(patchloggerfile, level, ref arresult);
                    break;


                case "MsiPatchInstalled":
                    var msiPatchInstalled = new MsiPatchInstalled(xnode);
                    msiPatchInstalled.GetResult(patchloggerfile, level, ref arresult);
                    break;

                case "MsiPatchInstallable":
                    var msiPatchInstallable = new MsiPatchInstallable(xnode);
                    msiPatchInstallable.GetResult(patchloggerfile, level, ref arresult);
                    break;

                case "MsiPatchSuperseded":
                    var msiPatchSuperseded = new MsiPatchSuperseded(xnode);
                    msiPatchSuperseded.GetResult(patchloggerfile, level, ref arresult);
                    break;

                case "MsiApplicationInstalled":
                    var msiApplicationInstalled = new MsiApplicationInstalled(xnode);
                    msiApplicationInstalled.GetResult(patchloggerfile, level, ref arresult);
                    break;

                case "MsiApplicationInstallable":
                    var msiApplicationInstallable = new MsiApplicationInstallable(xnode);
                    msiApplicationInstallable.GetResult(patchloggerfile, level, ref arresult);
                    break;

                default:
                    Logger.WriteBARLog("Verify MSI not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " +
                                       xnode.OuterXml + ".");
                    break;
            }
            Logger.WritePatchLog(patchloggerfile, level, "MSIApplicabilityRule node " + xnode.LocalName + " result : " + JsonConvert.SerializeObject(arresult));
        }

        /// <summary>
        /// Both names are checked by ProductReleaseVersion.
        /// </summary>
        private void VerifyProductRelease(XmlNode xnode, string patchloggerfile, ref ARResult arresult)
        {
            Logger.WritePatchLog(patchloggerfile, level, "Processing " + xnode.LocalName + " for file : " + Path.GetFileName(xnode.BaseURI));
            switch (xnode.LocalName)
            {
                case "ProductReleaseVersion":
                    var releaseversion = new ProductReleaseVersion(xnode);
                    releaseversion.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;

                case "ProductReleaseInstalled":
                    var releaseinstalled = new ProductReleaseVersion(xnode);
                    releaseinstalled.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;

                default:
                    Logger.WriteBARLog("Verify "+ xnode.LocalName + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " +
                                       xnode.OuterXml + ".");
                    break;
            }
            Logger.WritePatchLog(patchloggerfile, level, "CBSApplicabilityRule node " + xnode.LocalName + " result : " + JsonConvert.SerializeObject(arresult));
        }

        private void VerifyDeviceAttribute(XmlNode xnode, string patchloggerfile, ref ARResult arresult)
        {
            Logger.WritePatchLog(patchloggerfile, level, "Processing " + xnode.LocalName + " for file : " + Path.GetFileName(xnode.BaseURI));
            switch (xnode.LocalName)
            {
                case "DeviceAttribute":
                    var deviceattribute = new DeviceAttribute(xnode);
                    deviceattribute.Compare(patchloggerfile, level, xnode, ref arresult);
                    break;
                default:
                    Logger.WriteBARLog("Verify " + xnode.LocalName + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " +
                                       xnode.OuterXml + ".");
                    break;
            }
            Logger.WritePatchLog(patchloggerfile, level, "CBSApplicabilityRule node " + xnode.LocalName + " result : " + JsonConvert.SerializeObject(arresult));
        }

        /// <summary>
        /// Writes the whole dictionary as one JSON object, replacing any earlier file. A failure is
        /// only logged, and since CleanResult already removed the old file, a failed save leaves no
        /// file behind.
        /// </summary>
        private void SavePatchScanData()
        {
            try
            {
                using (var sw = new StreamWriter(Path.Combine(resultDir, "patchScan.data")))
                {
                    sw.Write(JsonConvert.SerializeObject(dsPatchScanData));
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog("Patchscan.log", level,
                                             string.Format("Error {0} occur while saving patch data to file.", ex.Message));
            }
        }

        /// <summary>
        /// Replaces dsPatchScanData with the deserialized dictionary. On any failure, the empty
        /// dictionary created by SetupDatabase stays in place.
        /// </summary>
        private void LoadPatchScanData()
        {
            try
            {
                using (var sr = new StreamReader(Path.Combine(resultDir, "patchScan.data")))
                {
                    var str = sr.ReadToEnd();
                    dsPatchScanData =
                        JsonConvert.DeserializeObject<ConcurrentDictionary<string, PatchDetail>>(str);
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.WritePatchLog("Patchscan.log", level,
                                             string.Format("Error {0} occur while loading patch data from file.", ex.Message));
            }
        }

        /// <summary>
        /// Uses the scan's index when one is given and falls back to SysUtility.GetInstalledStatus
        /// otherwise. The KB text is passed on unchanged; "KB" is stripped only for logging.
        /// </summary>
        private bool SearchInstalledPatches(log4net.ILog logger, string kbid, CbsIndex cbs)
        {
            bool ispatchinstalled = false;

            logger.Debug("Checking patch installed status for KB" + kbid.Replace("KB", ""));

            ispatchinstalled = cbs != null ? cbs.RegistryInstalled(kbid) : SysUtility.GetInstalledStatus(logger, null, kbid);

            logger.Info(string.Format("Installed Status for KB{0} is '{1}'", kbid.Replace("KB", ""), ispatchinstalled));
            return ispatchinstalled;
        }

        /// <summary>
        /// The set ignores case, so product names in the XML match regardless of letter case. Only
        /// these products get the registry version check.
        /// </summary>
        private static readonly HashSet<string> TargetingInfoProducts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Microsoft.NetFX.amd64",
            "Client.OS.RS2.AMD64",
            "Server.OS.amd64"
        };

        private bool CheckIfPatchInstalledOrNot(log4net.ILog logger, UpdatePackage updatePackage)
        {
            // The KB text is used only in log messages.
            var kbid = updatePackage.kbArticleID?.Replace("KB", "") ?? "";
            logger.Debug("Checking .net patch installed status for KB" + kbid);

            if (!TargetingInfoProducts.Contains(updatePackage.ProductName))
                return false;

            try
            {
                // Build the full registry path
                string productKeyPath = $@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Update\TargetingInfo\Installed\{updatePackage.ProductName}";

                // Read the Version value from that key
                var installedVersion = Convert.ToString(RegUtil.GetRegValue(productKeyPath, "Version"));
                var productName = (updatePackage.ProductName ?? string.Empty).Trim();
                logger.Info($"Product name found in xml '{productName}' (raw '{updatePackage.ProductName}')");

                if (string.IsNullOrWhiteSpace(installedVersion))
                {
                    logger.Info($"No installed version found at {productKeyPath} for KB{kbid}");
                    return false;
                }

                var xmlVersion = new Version(updatePackage.ReleaseVersion);
                var regVersion = new Version(installedVersion);

                var isServerOrClient = productName.IndexOf("Client.OS", StringComparison.OrdinalIgnoreCase) >= 0
                    || productName.IndexOf("Server.OS", StringComparison.OrdinalIgnoreCase) >= 0;

                if (isServerOrClient)
                {

                    // A two-part version such as "10.0" has a Build of -1. Clamping it to 0 lets
                    // it compare equal to "10.0.0".
                    var xmlBuild = new Version(xmlVersion.Major, xmlVersion.Minor, Math.Max(xmlVersion.Build, 0));
                    var regBuild = new Version(regVersion.Major, regVersion.Minor, Math.Max(regVersion.Build, 0));

                    if (regBuild != xmlBuild)
                    {
                        logger.Info($"Major.Minor.Build mismatch for OS patch xml {xmlBuild} reg {regBuild} - marking as not installed for KB{kbid}");
                        return false;
                    }

                    var installed = regVersion >= xmlVersion;
                    logger.Info($"Major.Minor.Build matched ({xmlBuild}); revision check xml {xmlVersion} reg {regVersion} result {installed} for KB{kbid}");
                    return installed;
                }

                if (string.Equals(productName, "Microsoft.NetFX.amd64", StringComparison.OrdinalIgnoreCase))
                {
                    if (xmlVersion.Major != regVersion.Major || xmlVersion.Minor != regVersion.Minor)
                    {
                        logger.Info($"Major.Minor mismatch for .NET patch xml {xmlVersion} reg {regVersion} - marking as not installed for KB{kbid}");
                        return false;
                    }

                    var installed = regVersion >= xmlVersion;
                    logger.Info($"Major.Minor matched ({xmlVersion.Major}.{xmlVersion.Minor}); revision check xml {xmlVersion} reg {regVersion} result {installed} for KB{kbid}");
                    return installed;
                }

                {
                    var installed = regVersion >= xmlVersion;
                    logger.Info($"Version for patch xml {xmlVersion} reg {regVersion} result {installed}");
                    return installed;
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to check installed status for KB{kbid} ({updatePackage.ProductName}): {ex.Message}");
                return false;
            }
        }

    }
}
