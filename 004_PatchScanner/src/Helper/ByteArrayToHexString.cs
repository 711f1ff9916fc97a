using System.Text;

namespace ByteExt
{
    public static class ByteArrayToHexString
    {
        /// <summary>
        /// Dump style: two upper-case hex digits per byte, separated by spaces.
        /// </summary>
        public static string ByteArrayToHexViaLookup32UnsafeDirectWithDumpStyling(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 3);
            foreach (byte b in bytes)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
