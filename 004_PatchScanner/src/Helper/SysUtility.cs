/*
 * Gathers facts about the local Windows machine for the scanner. OS name, version and architecture
 * come from WMI and from the registry through RegUtil, along with network identity, the
 * interactive user, and installed-product checks. Helpers run 7z.exe to unpack archives and
 * convert versions and dates to 64-bit numbers. WinLicMgr reads the ProductOptions registry values
 * and parses the ProductPolicy blob with StreamExtensions.ReadStruct. It asks Slc.dll for each
 * record's value and collects results in its static SlDATA list, so Initialize must run before
 * that list or its properties are read. Many getters log failures to Patchscan.log and return a
 * default instead of throwing.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace PatchScanner.Helper
{
    public class SysUtility
    {
        // Windows registry where OS version can be found.
        private const string NTCURRENTVERSION = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        [DllImport("kernel32.dll")]
        public static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr Arguments);

        #region public methods

        /// <summary>
        /// Takes Caption from the first Win32_OperatingSystem row. There is no catch, so a WMI
        /// failure or an empty result throws to the caller.
        /// </summary>
        public static string GetOSName()
        {
            return WMIUtil.RunQuery("SELECT * FROM Win32_OperatingSystem")[0]["Caption"].ToString();
        }

        public static string GetOSPlatform()
        {
            return "windows";
        }

        public static string GetOSFlavour()
        {
            return Environment.Is64BitOperatingSystem ? "Windows 64 bits" : "Windows 32 bits";
        }

        public static string GetCurrentUserEnv()
        {
            return Environment.UserName;
        }

        public static string GetAgentHome()
        {
            return System.AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Returns "" when the WMI query fails or has no row; the error is logged.
        /// </summary>
        public static string GetUUID()
        {
            string uuid = "";
            try
            {
                uuid = WMIUtil.RunQuery("SELECT uuid FROM Win32_ComputerSystemProduct")[0]["uuid"].ToString();
            }
            catch (Exception exc)
            {
                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in GetUUID (ignored, execution continues) : " + exc.Message);
            }
            return uuid;
        }

        /// <summary>
        /// The address GetIPAddress routes towards to learn the outward address; runs and tests point it at this machine.
        /// </summary>
        public static string IPAddressProbeHost = "8.8.8.8";

        /// <summary>
        /// Connecting a UDP socket sends no packet; it only makes the OS pick a route to the probe
        /// host. LocalEndPoint then holds this machine's address on that route's interface. With no
        /// route, Connect throws, and nothing here catches it.
        /// </summary>
        public static string GetIPAddress()
        {
            string ipstring = string.Empty;
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                socket.Connect(IPAddressProbeHost, 65530);
                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                ipstring = endPoint.Address.ToString();
            }
            return ipstring;
        }

        /// <summary>
        /// Uses the first enabled physical Ethernet adapter WMI returns. With none, indexing
        /// throws, the error is logged and "" is returned. Dashes in the address become colons.
        /// </summary>
        public static string GetMacAddress()
        {
            string MacAddress = "";
            try
            {
                MacAddress = WMIUtil.RunQuery("select * from Win32_NetworkAdapter where AdapterType='Ethernet 802.3' and  PhysicalAdapter = true and NetEnabled = true")[0]["MACAddress"].ToString();
            }
            catch (Exception exc)
            {
                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in GetMacAddress (ignored, execution continues) : " + exc.Message);
            }
            return MacAddress.Replace('-', ':');
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        public static string GetArchitecure()
        {
            return Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
        }

        public static string GetArchitecurebitValue()
        {
            return Environment.Is64BitOperatingSystem ? "bit_64" : "bit_32";
        }

        /// <summary>
        /// Runs 7z.exe to extract the archive into the archive's own directory. "x" keeps stored
        /// paths, -r recurses, -aoa overwrites existing files without asking, and -o sets the
        /// output folder. The call blocks until 7z exits, and a failure to start it is logged, not
        /// thrown.
        /// </summary>
        public static void ExtractZip(string zipfilepath)
        {
            try
            {
                System.Diagnostics.Process zipprocess = new System.Diagnostics.Process();
                System.Diagnostics.ProcessStartInfo startinfo = new System.Diagnostics.ProcessStartInfo();
                startinfo.CreateNoWindow = true;
                startinfo.UseShellExecute = false;
                startinfo.Arguments = "x \"" + StripQuotes(zipfilepath) + "\" -r -aoa -o\"" + StripQuotes(System.IO.Path.GetDirectoryName(zipfilepath)) + "\"";
                startinfo.FileName = "7z.exe";
                zipprocess.StartInfo = startinfo;
                zipprocess.Start();
                zipprocess.WaitForExit();
                zipprocess.Dispose();
            }
            catch (Exception exc) { Logger.WritePatchLog("Patchscan.log", 1, "Error occured in ExtractZip (ignored, execution continues) : " + exc.Message); }
        }

        /// <summary>
        /// Same extraction into extractto, which is created first if missing.
        /// </summary>
        public static void ExtractZip(string zipfilepath, string extractto)
        {
            try
            {
                if (!System.IO.Directory.Exists(extractto))
                    System.IO.Directory.CreateDirectory(extractto);
                System.Diagnostics.Process zipprocess = new System.Diagnostics.Process();
                System.Diagnostics.ProcessStartInfo startinfo = new System.Diagnostics.ProcessStartInfo();
                startinfo.CreateNoWindow = true;
                startinfo.UseShellExecute = false;
                startinfo.Arguments = "x \"" + StripQuotes(zipfilepath) + "\" -r -aoa -o\"" + StripQuotes(extractto) + "\"";
                startinfo.FileName = "7z.exe";
                zipprocess.StartInfo = startinfo;
                zipprocess.Start();
                zipprocess.WaitForExit();
                zipprocess.Dispose();
            }
            catch (Exception exc)
            { Logger.WritePatchLog("Patchscan.log", 1, "Error occured in ExtractZip (ignored, execution continues) : " + exc.Message); }
        }

        /// <summary>
        /// Removes double quotes so a path cannot end early the quoted argument it is placed in.
        /// Null stays null.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Runs "query user" and takes the user from the first line whose session name contains
        /// "console" or "rdp", in any case. The name is the text before that column, trimmed, with
        /// the "&gt;" marking the caller's own session removed. Example: "&gt;user1  console  1
        /// Active" gives "user1". Returns "" when no line matches.
        /// </summary>
        public static string GetCurrentUserCmd()
        {
            string consoleuser = string.Empty;
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "query.exe";
            process.StartInfo.Arguments = "user";
            process.StartInfo.Verb = "runas";
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            process.WaitForExit();
            string output = process.StandardOutput.ReadToEnd();
            process.Dispose();
            string[] qresults = output.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in qresults)
            {
                if (item.ToLowerInvariant().Contains("console"))
                {
                    // The position is taken from the lower-cased line too, so "Console" is found.
                    consoleuser = item.Substring(0, item.ToLowerInvariant().IndexOf("console") - 1).Trim();
                    break;
                }
                else if (item.ToLowerInvariant().Contains("rdp"))
                {
                    consoleuser = item.Substring(0, item.ToLowerInvariant().IndexOf("rdp") - 1).Trim();
                    break;
                }
            }

            return consoleuser.Replace(">", "");
        }
        #endregion public methods

        #region Check OS info

        /// <summary>
        /// Get the OS version.
        /// </summary>
        /// <returns>The OS version.</returns>
        public static Version GetOSVersion()
        {
            // Stays 0.0 when the registry read fails; the exception is logged.
            Version osVersion = new Version();
            try
            {
                object major = RegUtil.GetRegValue(NTCURRENTVERSION, "CurrentMajorVersionNumber");
                object minor = RegUtil.GetRegValue(NTCURRENTVERSION, "CurrentMinorVersionNumber");

                int majorVersion;
                int minorVersion;

                // When either DWORD is absent, the "CurrentVersion" string is split instead. For
                // example, "6.3" gives 6 and 3, and a missing string splits to one empty part,
                // giving 0.0.
                if (major != null && minor != null)
                {
                    majorVersion = Convert.ToInt32(major);
                    minorVersion = Convert.ToInt32(minor);
                }
                else
                {
                    string[] version = Convert.ToString(RegUtil.GetRegValue(NTCURRENTVERSION, "CurrentVersion")).Split('.');
                    majorVersion = version.Length > 0 ? ToInt(version[0]) : 0;
                    minorVersion = version.Length > 1 ? ToInt(version[1]) : 0;
                }

                // Build and UBR complete the four parts. With major 10, minor 0, build "19045" and
                // UBR 1234 the result is 10.0.19045.1234; a missing UBR gives revision 0.
                int build = ToInt(Convert.ToString(RegUtil.GetRegValue(NTCURRENTVERSION, "CurrentBuildNumber")));

                object ubr = RegUtil.GetRegValue(NTCURRENTVERSION, "UBR");
                int revision = ubr != null ? Convert.ToInt32(ubr) : 0;

                osVersion = new Version(majorVersion, minorVersion, build, revision);
            }
            catch (Exception exc)
            {
                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in GetOSVersion (ignored, execution continues) : " + exc.Message);
            }
            return osVersion;
        }

        /// <summary>
        /// Trims surrounding spaces. Null, blank or non-numeric text gives 0 instead of throwing.
        /// </summary>
        private static int ToInt(string s)
        {
            int v;
            return int.TryParse((s ?? "").Trim(), out v) ? v : 0;
        }

        /// <summary>
        /// Get the windows version from the registry and WMI.
        /// </summary>
        /// <returns>WindowsVersion with product type, version, service pack, suite mask and language.</returns>
        public static WindowsVersion GetWindowsVersion()
        {
            // Version numbers come from GetOSVersion. Product type, service pack and suite mask
            // come from the first Win32_OperatingSystem row. A failure partway leaves the
            // remaining fields at their defaults.
            WindowsVersion windows = new WindowsVersion();
            try
            {
                Version OSVersion = GetOSVersion();

                List<ManagementObject> os = WMIUtil.RunQuery("select * from Win32_OperatingSystem");
                windows.ProductType = Convert.ToString(os[0]["ProductType"]); // workstation or server
                windows.MajorVersion = Convert.ToString(OSVersion.Major);     // e.g. 5 for windows XP, 6 for windows 7
                windows.MinorVersion = Convert.ToString(OSVersion.Minor);     // eg. 0 for Windows 2000, 1 for Windows XP
                windows.BuildNumber = Convert.ToString(OSVersion.Build);
                windows.Revision = Convert.ToString(OSVersion.Revision);
                windows.ServicePackMajor = Convert.ToString(os[0]["ServicePackMajorVersion"]);
                windows.ServicePackMinor = Convert.ToString(os[0]["ServicePackMinorVersion"]);

                windows.SuiteMask = Convert.ToString(os[0]["SuiteMask"]);

                // Kept in its own try so a failure in the system info refresh loses only the
                // language, not the fields already set. The language is the part of "System
                // Locale" before the first ';'.
                try
                {
                    RefreshSystemInfoData();
                    windows.WindowsLanguage = Convert.ToString(CMDUtis.systemInfo["System Locale"]).Split(';')[0];
                }
                catch (Exception exc)
                {
                    Logger.WritePatchLog("Patchscan.log", 1, "Error occured in GetWindowsVersion (ignored, execution continues) : " + exc.Message);
                }
            }
            catch (Exception exc)
            {
                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in GetWindowsVersion (ignored, execution continues) : " + exc.Message);
            }

            return windows;
        }

        /// <summary>
        /// Gets the target system's processor information
        /// </summary>
        /// <returns>The processor information.</returns>
        public static Processor GetProcessor()
        {
            // Reads only the first Win32_Processor row, so other processors on the machine are not
            // reported. On failure the fields keep their defaults.
            Processor processor = new Processor();
            try
            {
                List<ManagementObject> proc = WMIUtil.RunQuery("select * from Win32_Processor");
                processor.Architecture = Convert.ToString(proc[0]["Architecture"]);
                processor.Level = Convert.ToString(proc[0]["Level"]);
                processor.Revision = Convert.ToString(proc[0]["Revision"]);
            }
            catch (Exception exc)
            {
                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in GetProcessor (ignored, execution continues) : " + exc.Message);
            }

            return processor;
        }

        /// <summary>
        /// Always returns 0. Any exception from CMDUtis.RefreshSystemInfo propagates to the caller.
        /// </summary>
        public static int RefreshSystemInfoData()
        {
            CMDUtis.RefreshSystemInfo(null);
            return 0;
        }
        #endregion Check OS info

        /// <summary>
        /// This function returns 64-bit integer value for version object
        /// </summary>
        public static Int64 VersionToInt64(Version version)
        {
            int majorPart = version.Major;
            int minorPart = version.Minor;
            int buildPart = version.Build;
            int privatePart = version.Revision;

            // Packs the four parts into 16-bit fields with major highest, so comparing results
            // orders versions when every part is below 65536. Example: 10.0.19045.1234 gives
            // 10*2^48 + 19045*2^16 + 1234 = 2814751015240914. Math.Pow of a power of two is exact,
            // so the casts lose nothing.
            Int64 version64 = majorPart * (Int64)(Math.Pow(2, 48)) + minorPart * (Int64)(Math.Pow(2, 32)) + buildPart * (Int64)(Math.Pow(2, 16)) + privatePart;

            return version64;
        }

        public static Int64 VersionToInt64(string sversion)
        {
            if (string.IsNullOrEmpty(sversion)) sversion = "0.0.0.0";
            Version vers = new Version(sversion);
            return VersionToInt64(vers);
        }

        public static Int64 GetMillis(DateTime dt)
        {
            // The cast applies to TotalSeconds before the multiplication, so milliseconds are
            // dropped: 1.9 seconds after the epoch gives 1000.
            return (Int64)(dt.ToUniversalTime().Subtract(new System.DateTime(1970, 1, 1))).TotalSeconds * 1000;
        }

        /// <summary>
        /// Converts a date string to epoch millis at 23:59:59 of that day.
        /// </summary>
        /// <param name="datestring">string starting with DDMMYYYY</param>
        /// <returns>epoch time millis</returns>
        public static Int64 GetMillis(string datestring)
        {
            // Only the DDMMYYYY digits feed the DateTime below, and the time is always 23:59:59
            // local. Example: "31122020" -> 31 Dec 2020 23:59:59 local, converted to UTC.
            System.DateTime dts = new System.DateTime(Convert.ToInt32(datestring.Substring(4, 4)),
                Convert.ToInt32(datestring.Substring(2, 2)), Convert.ToInt32(datestring.Substring(0, 2)), 23, 59, 59);
            // As in the DateTime overload, whole seconds are multiplied by 1000, so the result
            // always ends in 000.
            return (Int64)(dts.ToUniversalTime().Subtract(new System.DateTime(1970, 1, 1))).TotalSeconds * 1000;
        }

        public static Int64 GetCBSInstalledState(log4net.ILog logger, string kbid)
        {
            return CbsIndex.GetLiveState(logger, kbid);
        }

        /// <summary>
        /// Loads every value below the Windows Installer product registrations for SID S-1-5-18
        /// into nested dictionaries. Reports whether any value's text contains valuefilter. A null
        /// valuefilter makes each Contains call throw; each throw is logged through the given
        /// logger and skipped, so the result is false.
        /// </summary>
        public static bool GetInstalledStatus(log4net.ILog logger, string keyfilter = null, string valuefilter = null)
        {
            bool bret = false;
            try
            {
                string userdataregpath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
                Dictionary<string, object> userdata = RegUtil.GetAllValues(userdataregpath);
                DicSearch(logger, userdata, valuefilter, ref bret);
            }
            catch (Exception exc)
            { logger.Error("Error '" + exc.Message + "' " + exc.StackTrace); }
            return bret;
        }

        /// <summary>
        /// Recurses into nested dictionaries as produced by RegUtil.GetAllValues. bret is only ever
        /// set to true, so a match in a nested dictionary holds. This is so even though break
        /// leaves only the innermost loop and outer loops keep scanning.
        /// </summary>
        private static void DicSearch(log4net.ILog logger, Dictionary<string, object> values, string valuefilter, ref bool bret)
        {
            foreach (var v in values.Keys)
            {
                try
                {
                    object regvalue = values[v];
                    if (regvalue is string) //terminate Key at this point and look in value..
                    {
                        if (Convert.ToString(regvalue).Contains(valuefilter))
                        {
                            bret = true;
                            break;
                        }
                    }
                    else if (regvalue is Dictionary<string, object>) DicSearch(logger, (Dictionary<string, object>)regvalue, valuefilter, ref bret);
                }
                catch (Exception exc)
                { logger.Error("Key " + v + ", Error '" + exc.Message + "' " + exc.StackTrace); }
            }
        }
    }

    public static class WinLicMgr
    {
        public const string registryPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions\";
        public const string ProductTypeStr = "ProductType";
        public const string ProductSuiteStr = "ProductSuite";
        public const string ProductPolicyStr = "ProductPolicy";


        /// <summary>
        /// Win32 registry value type codes; the little-endian aliases share the plain DWORD and
        /// QWORD numbers.
        /// </summary>
        public const int REG_NONE = 0;
        public const int REG_SZ = 1;
        public const int REG_EXPAND_SZ = 2;
        public const int REG_BINARY = 3;
        public const int REG_DWORD = 4;
        public const int REG_DWORD_LITTLE_ENDIAN = 4;
        public const int REG_DWORD_BIG_ENDIAN = 5;
        public const int REG_LINK = 6;
        public const int REG_MULTI_SZ = 7;
        public const int REG_RESOURCE_LIST = 8;
        public const int REG_FULL_RESOURCE_DESCRIPTOR = 9;
        public const int REG_RESOURCE_REQUIREMENTS_LIST = 10;
        public const int REG_QWORD = 11;
        public const int REG_QWORD_LITTLE_ENDIAN = 11;


        /// <summary>
        /// Filled by Initialize and never cleared in this class, so each call appends another full
        /// set of records.
        /// </summary>
        public static List<SLDATAINFO> SlDATA = new List<SLDATAINFO>();

        [DllImport("Slc.dll", CharSet = CharSet.Unicode)]
        private static extern uint SLGetWindowsInformation(string ValueName, out SLDATATYPE DataType, out uint cbValue, out IntPtr Value);

        public static byte[] ProductPolicy { get; set; }

        public static string ProductSuite { get; set; }

        public static string ProductType { get; set; }

        /// <summary>
        /// Reads the three ProductOptions values, then walks ProductPolicy. A 20-byte SLHeader is
        /// read to step past it. While at least 16 bytes remain, each record's fixed part and its
        /// NameLen name bytes are read. Then the stream seeks to the record start plus Size, so the
        /// next record is found whatever follows the name. Each name is resolved through GetSLInfo.
        /// </summary>
        public static void Initialize()
        {
            ProductPolicy = WinLicMgr.GetByteArrayREGKey(registryPath, ProductPolicyStr);
            ProductSuite = WinLicMgr.GetStringArrayREGKey(registryPath, ProductSuiteStr);
            ProductType = WinLicMgr.GetStringREGKey(registryPath, ProductTypeStr);

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ProductPolicy))
            {
                SLHeader header = stream.ReadStruct<SLHeader>();

                // Example: a record of Size 64 starting at offset 20 with NameLen 22 reads 16 plus
                // 22 bytes, then seeks to offset 84.
                while (stream.Position + 16 <= stream.Length)
                {
                    long pos = stream.Position;
                    SLDATA sldata = stream.ReadStruct<WinLicMgr.SLDATA>();
                    byte[] nameBytes = new byte[sldata.NameLen];
                    stream.Read(nameBytes, 0, nameBytes.Length);
                    stream.Seek(pos + sldata.Size, System.IO.SeekOrigin.Begin);
                    WinLicMgr.SlDATA.Add(GetSLInfo(nameBytes));
                }
            }
        }

        /// <summary>
        /// Decodes the name as ASCII and drops every NUL, so a name stored with zero bytes between
        /// its characters becomes plain text. It then asks SLGetWindowsInformation for that name's
        /// value. A non-zero HRESULT or a null buffer gives an SL_DATA_NONE entry whose value is
        /// the HRESULT's name or a no-data message.
        /// </summary>
        public static SLDATAINFO GetSLInfo(byte[] nameBytes)
        {
            string key = System.Text.Encoding.ASCII.GetString(nameBytes).Replace("\0", string.Empty);

            SLDATATYPE dataType;
            uint byteLen;
            IntPtr unmanagedMemoryPtr;

            HRESULT hresult = (HRESULT)WinLicMgr.SLGetWindowsInformation(key, out dataType, out byteLen, out unmanagedMemoryPtr);

            if ((uint)hresult != 0 || unmanagedMemoryPtr == IntPtr.Zero)
                return new SLDATAINFO()
                {
                    Name = key,
                    Type = SLDATATYPE.SL_DATA_NONE,
                    value = unmanagedMemoryPtr == IntPtr.Zero ? "NO DATA, SLGetWindowsInformation return null ptr" : hresult.ToString()
                };

            // The API allocates the buffer. It is copied into managed memory and freed before
            // decoding, so nothing below touches unmanaged memory.
            byte[] buffer = new byte[byteLen];
            System.Runtime.InteropServices.Marshal.Copy(unmanagedMemoryPtr, buffer, 0, buffer.Length);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedMemoryPtr);

            string value = string.Empty;

            // Binary-like types become text from the ByteExt formatter. Strings and multi-strings
            // are ASCII-decoded with NULs removed, so multi-string items run together with no
            // separator. A DWORD is read from the first four bytes. Any other type leaves value
            // empty.
            switch (dataType)
            {
                case SLDATATYPE.SL_DATA_NONE:
                case SLDATATYPE.SL_DATA_BINARY:
                case SLDATATYPE.SL_DATA_SUM:
                    value = ByteExt.ByteArrayToHexString.ByteArrayToHexViaLookup32UnsafeDirectWithDumpStyling(buffer);
                    break;
                case SLDATATYPE.SL_DATA_SZ:
                case SLDATATYPE.SL_DATA_MULTI_SZ:
                    value = System.Text.Encoding.ASCII.GetString(buffer).Replace("\0", string.Empty);
                    break;
                case SLDATATYPE.SL_DATA_DWORD:
                    value = System.BitConverter.ToUInt32(buffer, 0).ToString();
                    break;
            }

            return new SLDATAINFO()
            {
                Name = key,
                Type = dataType,
                value = value
            };
        }

        public static string GetStringREGKey(string path, string key)
        {
            // Registry.GetValue returns the "not found" default when the key exists but the value
            // does not.
            return Microsoft.Win32.Registry.GetValue(path, key, "not found").ToString();
        }

        public static string GetStringArrayREGKey(string path, string key)
        {
            // Keeps only the first string of a multi-string value.
            return ((string[])Microsoft.Win32.Registry.GetValue(path, key, "not found"))[0];
        }

        public static byte[] GetByteArrayREGKey(string path, string key)
        {
            return (byte[])Microsoft.Win32.Registry.GetValue(path, key, "not found");
        }

        /// <summary>
        /// One decoded policy entry: the record name, the type reported by the licensing API, and
        /// the value as text.
        /// </summary>
        public struct SLDATAINFO
        {
            public string Name;
            public SLDATATYPE Type;
            public string value;
        }

        /// <summary>
        /// Fixed 16-byte start of each ProductPolicy record as Initialize reads it. Size is the
        /// full record length used to find the next record, and NameLen counts the name bytes that
        /// follow these 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct SLDATA
        {
            [FieldOffset(0)]
            public ushort Size;
            [FieldOffset(2)]
            public ushort NameLen;
            [FieldOffset(4)]
            public ushort DATATYPE;
            [FieldOffset(6)]
            public ushort DATA;
            [FieldOffset(8)]
            public uint Unknown1;
            [FieldOffset(12)]
            public uint Unknown2;
        }

        /// <summary>
        /// 20-byte block at the start of ProductPolicy, which Initialize reads to step past before
        /// the records.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 20)]
        public struct SLHeader
        {
            [FieldOffset(0)]
            public uint Size;
            [FieldOffset(4)]
            public uint DataSize;
            [FieldOffset(8)]
            public uint EndMarker;
            [FieldOffset(12)]
            public uint Unknown1;
            [FieldOffset(16)]
            public uint Unknown2;
        }
    }

    public static class StreamExtensions
    {
        /// <summary>
        /// Reads up to SizeOf(T) bytes from the current position and copies them into a T through a
        /// pinned buffer, freeing the handle before returning. If the stream ends early, the unread
        /// tail of the buffer stays zero, so the missing fields read as zero.
        /// </summary>
        public static T ReadStruct<T>(this System.IO.Stream stream) where T : struct
        {
            var sz = Marshal.SizeOf(typeof(T));
            var buffer = new byte[sz];
            stream.Read(buffer, 0, sz);
            var pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            var structure = (T)Marshal.PtrToStructure(
                pinnedBuffer.AddrOfPinnedObject(), typeof(T));
            pinnedBuffer.Free();
            return structure;
        }
    }
}
