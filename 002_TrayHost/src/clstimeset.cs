/*
 * Pairs an integer time amount with a text unit.
 */
namespace TrayHost
{
    public class clstimeset
    {
        public int time { get; set; }
        public string unit { get; set; }
    }
}
