/*
 * Runs the space-joined command-line arguments as one PowerShell script and prints its text
 * output.
 */
using System;

namespace PS4Net
{
    class Program
    {
        static void Main(string[] args)
        {
            var cmd = string.Join(" ", args);
            Console.WriteLine(PS.RunScript(cmd));
        }
    }
}
