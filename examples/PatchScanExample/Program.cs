using System;
using PatchScanner;
using PatchScanner.Helper;

namespace PatchScanExample
{
    /// <summary>
    /// Scans a folder of update definitions and prints each update's status and install command.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string folder = System.IO.Path.GetFullPath(args.Length > 0 ? args[0] : "definitions");
            var scanner = new PSMain();
            scanner.UpdateCatagories("*");
            scanner.UpdatePatchList(folder);
            scanner.SetMonitorStatus("READY,PARTIALLYINSTALLED");
            scanner.StartScan(log4net.LogManager.GetLogger(typeof(Program)));

            foreach (string status in new[] { "READY", "PARTIALLYINSTALLED", "INSTALLED", "NOTREADY", "UNKNOWN" })
            {
                foreach (clsPatchData patch in scanner.GetPatchResult(status))
                {
                    HandlerData handler = scanner.GetHandlerData(patch.patchUuid);
                    Console.WriteLine("{0} {1} {2} {3}", patch.patchUuid, status,
                                      handler == null ? "" : handler.program, handler == null ? "" : handler.argument);
                }
            }
        }
    }
}
