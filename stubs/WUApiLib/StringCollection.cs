// Stand-in for the Windows Update Agent COM library: only the StringCollection that PatchScanner names.
using System.Collections.Generic;

namespace WUApiLib
{
    /// <summary>
    /// A collection of strings, such as an update's KB article ids.
    /// </summary>
    public class StringCollection : List<string>
    {
    }
}
