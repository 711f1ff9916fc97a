/*
 * Compares the installed version of a product, recorded under the update TargetingInfo registry
 * key, with a version from an XML rule and appends 0 or 1 to ARResult. The constructor reads
 * Comparison, Name and Version and defaults the comparison to GreaterThanOrEqualTo. Compare reads
 * the Version value under Key\Name and matches the comparison case-insensitively.
 */
using System;
using System.IO;
using System.Xml;

namespace PatchScanner.Helper
{
	[Serializable]
	public class ProductReleaseVersion
	{
		private string Comparison;

		const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Update\TargetingInfo\Installed";

		private string Name;

		private string Version;

		public ProductReleaseVersion(XmlNode xnode)
		{
			foreach (XmlAttribute attr in xnode.Attributes)
			{
				if (attr.LocalName == "Comparison")
				{
					this.Comparison = attr.Value;
				}
				else if (attr.LocalName == "Name")
				{
					this.Name = attr.Value;
				}
				else if (attr.LocalName == "Version")
				{
					this.Version = attr.Value;
				}
			}
			if (string.IsNullOrEmpty(this.Comparison))
			{
				this.Comparison = "GreaterThanOrEqualTo";
			}
		}

		public void Compare(string patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
		{
			string regVersion = Convert.ToString(RegUtil.GetRegValue(Key + @"\" + this.Name, "Version"));
			bool result = false;
			if (string.IsNullOrEmpty(regVersion))
			{
				regVersion = "0.0.0.0";
			}
			Version setversion = new Version(regVersion);
			// A malformed registry value, or a null or malformed Version attribute, makes new
			// Version throw here, before any entry is added.
			Version checkversion = new Version(Version);
			string log = "Comparison : " + Comparison + " Check : " + Version + " actual : " + regVersion + " ";
			switch (this.Comparison.ToUpperInvariant())
			{
				case "GREATERTHAN":
					result = setversion > checkversion;
					arresult.AppRuleResult.Add(Convert.ToInt32(result));
					Logger.WritePatchLog(patchloggerfile, level, string.Format("Product Release {0} result : {1}", log, result));
					break;
				case "GREATERTHANOREQUALTO":
					result = setversion >= checkversion;
					arresult.AppRuleResult.Add(Convert.ToInt32(result));
					Logger.WritePatchLog(patchloggerfile, level, string.Format("Product Release {0} result : {1}", log, result));
					break;
				case "EQUALTO":
					result = setversion == checkversion;
					arresult.AppRuleResult.Add(Convert.ToInt32(result));
					Logger.WritePatchLog(patchloggerfile, level, string.Format("Product Release {0} result : {1}", log, result));
					break;
				case "LESSTHAN":
					result = setversion < checkversion;
					arresult.AppRuleResult.Add(Convert.ToInt32(result));
					Logger.WritePatchLog(patchloggerfile, level, string.Format("Product Release {0} result : {1}", log, result));
					break;
				case "LESSTHANOREQUALTO":
					result = setversion <= checkversion;
					arresult.AppRuleResult.Add(Convert.ToInt32(result));
					Logger.WritePatchLog(patchloggerfile, level, string.Format("Product Release {0} result : {1}", log, result));
					break;
				// An unknown comparison adds no entry to ARResult.
				default:
					Logger.WriteBARLog("RegSz Comparison " + Comparison + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
					break;
			}

			// This line is written on every call, so a known comparison logs twice: once as
			// Product Release and once under the RegSz label.
			Logger.WritePatchLog(patchloggerfile, level, string.Format("RegSz {0} result : {1}", log, result));
		}
	}
}
