/*
 * Checks whether a file under a Windows special folder meets a version rule from an XML node and
 * appends 1 or 0 to the shared ARResult list. The XML constructor reads the attributes and
 * resolves the file's version info once. Compare later uses that cached info, so a file that could
 * not be read at construction always scores 0. Each call to Compare adds exactly one entry and
 * writes one patch log line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using PatchScanner.Helper;

namespace PatchScanner.BasicApplicability
{
	[Serializable]
	public class FileVersionEx
	{
		public string Csidl
		{
			get; set;
		}

		public string apppath
		{
			get; set;
		}

		public string Comparison
		{
			get; set;
		}

		public string Version
		{
			get; set;
		}

		public FileVersionInfo fileversioninfo
		{
			get; set;
		}

		public FileVersionEx()
		{
		}

		public FileVersionEx(XmlNode xnode)
		{
			foreach (XmlAttribute attr in xnode.Attributes)
			{
				if (attr.LocalName == "Csidl")
				{
					this.Csidl = attr.Value;
				}
				else if (attr.LocalName == "Path")
				{
					this.apppath = attr.Value;
				}
				else if (attr.LocalName == "Version")
				{
					this.Version = attr.Value;
				}
				else if (attr.LocalName == "Comparison")
				{
					this.Comparison = attr.Value;
				}
			}
			// Any failure here is swallowed and leaves fileversioninfo null: a non-numeric Csidl,
			// a missing Path attribute or a file that cannot be found.
			try
			{
				string appfolder = Environment.GetFolderPath((Environment.SpecialFolder)Convert.ToInt32(this.Csidl));
				// A leading backslash would make the relative path rooted, and Path.Combine would
				// then drop appfolder. Only one backslash is trimmed at each end, e.g.
				// "\App\a.dll\" becomes "App\a.dll".
				if (apppath.StartsWith(@"\"))
					this.apppath = apppath.Substring(1);
				if (apppath.EndsWith(@"\"))
					this.apppath = apppath.Substring(0, apppath.Length - 1);
				this.fileversioninfo = FileVersionInfo.GetVersionInfo(Path.Combine(appfolder, this.apppath));
			}
			catch (Exception)
			{
			}
		}

		public FileVersionEx(string csidl, string path, string comparison, string version)
		{
			this.Csidl = csidl;
			this.apppath = path;
			this.Comparison = comparison;
			this.Version = version;
		}

		public void Compare(string patchloggerfile, int level, ref ARResult arresult)
		{
			bool result = false;
			string log = string.Empty;
			if (fileversioninfo != null)
			{
				// Rebuilds the numeric file version for the ordered comparisons and the log, e.g.
				// parts 10, 0, 19041 and 1 give "10.0.19041.1".
				string FileVersion = string.Format("{0}.{1}.{2}.{3}",
	fileversioninfo.FileMajorPart, fileversioninfo.FileMinorPart, fileversioninfo.FileBuildPart, fileversioninfo.FilePrivatePart);
				log = "Comparison : " + this.Comparison + " Check : " + Version + " actual : " + FileVersion + " ";
				switch (this.Comparison)
				{
					case "EqualTo":
						// EqualTo compares the ProductVersion string exactly rather than the
						// numeric file version used by the other cases, so any difference in
						// formatting makes it false.
						if (fileversioninfo.ProductVersion == this.Version)
							result = true;
						break;
					case "GreaterThanOrEqualTo":
						// Ordered comparisons reduce both version strings to Int64 with
						// SysUtility.VersionToInt64 and compare those numbers.
						long reqversionint = SysUtility.VersionToInt64(this.Version);
						long filevesionint = SysUtility.VersionToInt64(FileVersion);
						if (!(filevesionint < reqversionint))
							result = true;
						break;
					case "GreaterThan":
						long reqversionint1 = SysUtility.VersionToInt64(this.Version);
						long filevesionint1 = SysUtility.VersionToInt64(FileVersion);
						if (filevesionint1 > reqversionint1)
							result = true;
						break;
					case "LessThanOrEqualTo":
						long reqversionint2 = SysUtility.VersionToInt64(this.Version);
						long filevesionint2 = SysUtility.VersionToInt64(FileVersion);
						if (!(filevesionint2 > reqversionint2))
							result = true;
						break;
					case "LessThan":
						long reqversionint3 = SysUtility.VersionToInt64(this.Version);
						long filevesionint3 = SysUtility.VersionToInt64(FileVersion);
						if (filevesionint3 < reqversionint3)
							result = true;
						break;
				}
			}
			else
				result = false;
			// An unknown Comparison leaves result false, so it still records a 0 instead of
			// skipping the entry.
			if (result)
				arresult.AppRuleResult.Add(1);
			else
				arresult.AppRuleResult.Add(0);
			Logger.WritePatchLog(patchloggerfile, level, string.Format("FileVersionEx {0} result : {1}", log, result));
		}
	}
}
