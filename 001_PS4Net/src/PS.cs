using System;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Management.Automation;
using System.Linq;

namespace PS4Net
{
    class PS
    {
        static string result = string.Empty;
        public static string RunScript(string scriptText)
        {
            result = string.Empty;

            // create Powershell runspace

            Runspace runspace = RunspaceFactory.CreateRunspace();

            // open it

            runspace.Open();

            // create a pipeline and feed it the script text

            Pipeline pipeline = runspace.CreatePipeline();
            pipeline.Commands.AddScript(scriptText);

            // add an extra command to transform the script
            // output objects into nicely formatted strings

            // remove this line to get the actual objects
            // that the script returns. For example, the script
            // "Get-Process" returns a collection
            // of System.Diagnostics.Process instances.

            pipeline.Commands.Add("Out-String");

            // execute the script, closing the runspace even when the script throws

            Collection<PSObject> results;
            try
            {
                results = pipeline.Invoke();
            }
            finally
            {
                // close the runspace

                runspace.Close();
            }

            // convert the script result into a single string

            StringBuilder stringBuilder = new StringBuilder();
            foreach (PSObject obj in results)
            {
                stringBuilder.AppendLine(obj.ToString());
            }

            return stringBuilder.ToString();

        }

        /// <summary>
        /// Finds the installed update package identities that match a knowledge-base number.
        /// </summary>
        /// <param name="kbid">The knowledge-base number, with or without the "KB" prefix.</param>
        /// <returns>The matching package identities as text.</returns>
        public static string GetPackageName(string kbid)
        {
            // Removes every "KB" after upper-casing and keeps only letters and digits, so
            // "kb-5005565" becomes "5005565" and quotes cannot reach the script text.
            var kbNumber = new string(kbid.ToUpperInvariant().Replace("KB", "").Where(char.IsLetterOrDigit).ToArray());
            // Keeps only dism lines containing "Package_for", strips the identity label, then
            // filters by "KB" plus the number; a partial number also matches longer numbers.
            var script= @"$SearchUpdates = dism /online /get-packages | findstr ""Package_for""
$updates = $SearchUpdates.replace(""Package Identity : "", """") | findstr ""KB" + kbNumber + @"""
Write-Output $updates";
            // Goes through the untimed overload, which also resets the shared result field.
            return RunScript(script);
        }

        private static System.Timers.Timer tmr = null;
        private static Runspace runspace = null;
        private static Pipeline pipeline = null;

        // Run a powershell script and get the resulting output into a string

        public static string RunScript(string scriptText, int timeoutseconds)
        {
            result = string.Empty;

            // create Powershell runspace

            runspace = RunspaceFactory.CreateRunspace();
            // The runspace reaching Closed is the only signal the wait loop below watches, whether
            // it comes from completion, failure or the timer.
            runspace.StateChanged += new EventHandler<RunspaceStateEventArgs>(Runspace_StateChanged);
            // open it

            runspace.Open();

            // create a pipeline and feed it the script text
            pipeline = runspace.CreatePipeline();
            // Removing before adding keeps the handler attached once; the pipeline is new here, so
            // the removal finds nothing.
            pipeline.StateChanged -= new EventHandler<PipelineStateEventArgs>(Pipeline_StateChanged);
            pipeline.StateChanged += new EventHandler<PipelineStateEventArgs>(Pipeline_StateChanged);
            pipeline.Commands.AddScript(scriptText);

            // add an extra command to transform the script
            // output objects into nicely formatted strings

            // remove this line to get the actual objects
            // that the script returns. For example, the script
            // "Get-Process" returns a collection
            // of System.Diagnostics.Process instances.
            pipeline.Commands.Add("Out-String");
            pipeline.Output.DataReady -= new EventHandler(Output_DataReady);
            pipeline.Output.DataReady += new EventHandler(Output_DataReady);

            // Zero or a negative value means no timer, so the call waits until the script itself
            // ends.
            if (timeoutseconds > 0)
            {
                tmr = new System.Timers.Timer();
                // The product overflows int above about 24 days of seconds.
                tmr.Interval = timeoutseconds * 1000;
                tmr.Elapsed -= new System.Timers.ElapsedEventHandler(Tmr_Elapsed);
                tmr.Elapsed += new System.Timers.ElapsedEventHandler(Tmr_Elapsed);
                tmr.AutoReset = false;
                tmr.Start();
            }

            dtStart = DateTime.Now;
            pipeline.InvokeAsync();
            // Closing input lets the pipeline finish instead of waiting for piped objects.
            pipeline.Input.Close();

            // Polls every 5 ms because the handlers close the runspace on another thread; a script
            // that never completes or fails blocks here unless a timeout is set.
            while (runspace.RunspaceStateInfo.State != RunspaceState.Closed)
            {
                System.Threading.Thread.Sleep(5);
            }
            // The timer ends with its run, so it cannot close a later run's runspace.
            if (tmr != null) tmr.Dispose();
            tmr = null;

            // Holds whatever Output_DataReady appended before the runspace closed, so a timed-out
            // run returns partial output.
            return result;
        }
        private static void Output_DataReady(object sender, EventArgs e)
        {
            PipelineReader<PSObject> reader = sender as PipelineReader<PSObject>;
            if (reader != null)
            {
                // Drains everything buffered, since one event may cover several objects.
                while (reader.Count > 0)
                {
                    result += reader.Read().ToString() + Environment.NewLine;
                }
            }
        }

        private static void Pipeline_StateChanged(object sender, PipelineStateEventArgs e)
        {

            // Both completion and failure close the runspace, which releases the wait loop in
            // RunScript.
            if (e.PipelineStateInfo.State == PipelineState.Completed)
            {
                Pipeline endedPipeline = sender as Pipeline;
                endedPipeline.StopAsync();
                endedPipeline.Runspace.Close();
            }
            else if (e.PipelineStateInfo.State == PipelineState.Failed)
            {
                Pipeline endedPipeline = sender as Pipeline;
                endedPipeline.StopAsync();
                endedPipeline.Runspace.Close();
            }

        }

        private static DateTime dtStart, dtEnd;

        private static void Runspace_StateChanged(object sender, RunspaceStateEventArgs e)
        {
            if (e.RunspaceStateInfo.State == RunspaceState.Closed)
            {
                dtEnd = DateTime.Now;
            }
        }

        /// <summary>
        /// Closing the runspace ends the wait loop even if the script is still running.
        /// </summary>
        private static void Tmr_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            pipeline.StopAsync();
            pipeline.Runspace.Close();
        }

        public static List<Dictionary<string, object>> ParsePS(string input)
        {
            var list = new List<Dictionary<string, object>>();
            // Records are blocks separated by a blank line; within a record each line is "name :
            // value".
            var lines = input.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                try
                {
                    var str = line.Trim();
                    if (!string.IsNullOrEmpty(str))
                    {
                        // Values are split on every colon and rejoined, so "Time : 10:30" keeps
                        // "10:30"; values with a colon lose their leading space, others keep it. A
                        // name that comes twice keeps its first value.
                        var dict = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(value => value.Split(':')).GroupBy(pair => pair[0].Trim(), (name, pairs) => pairs.First()).ToDictionary(pair => pair[0].Trim(), pair => pair.Length == 2 ? pair[1] : (Object)string.Join(":", pair.Skip(1)));
                        list.Add(dict);
                    }
                }
                catch (Exception)
                {
                }
            }

            return list;
        }
    }
}
