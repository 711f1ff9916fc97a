/*
 * Holds a run's error flag, exit code, message and output.
 */
namespace TrayHost
{
    public class RunProcessResult
    {
        public bool Error { get; set; }
        public int exitCode { get; set; }
        public string errorMessage { get; set; }
        public string processOutput { get; set; }
    }
}
