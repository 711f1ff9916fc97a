/*
 * Evaluates one device rule from XML, such as the OS SKU, the OS version or a few named registry
 * and Terminal Services settings, and appends 0 or 1 to ARResult. Names found in keymap are read
 * from the Win32_OperatingSystem WMI object, and other names are resolved by a fixed switch. The
 * Type attribute chooses a string or version comparison, and Comparison is matched
 * case-insensitively. Unsupported combinations and any exception only write to the BAR log and add
 * no entry, so the caller's list can end up shorter than the number of rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Xml;

namespace PatchScanner.Helper
{
	[Serializable]
	public class DeviceAttribute
	{
		private string Comparison;
		private string Type;
		private string Name;
		private string Value;

		/// <summary>
		/// Maps rule Name aliases to Win32_OperatingSystem property names, with two aliases for
		/// each property.
		/// </summary>
		Dictionary<string, string> keymap = new Dictionary<string, string>{
			{"OSSkuId", "OperatingSystemSKU"},
			{"sku", "OperatingSystemSKU"},
			{"OSVersion", "Version"},
			{"DL_OSVersion", "Version"}
		};

		public DeviceAttribute(XmlNode xnode)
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
				else if (attr.LocalName == "Value")
				{
					this.Value = attr.Value;
				}

				else if (attr.LocalName == "Type")
				{
					this.Type = attr.Value;
				}
			}
		}

		public void Compare(string patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
		{
			try
			{
				bool result = false;
				// The first OS instance is queried even for names that never use it, so if this
				// query fails, every rule lands in the catch.
				ManagementObject mgmtobj = WMIUtil.RunQuery("SELECT * FROM Win32_OperatingSystem")[0];
				string val;
				if (keymap.TryGetValue(this.Name, out val)) {
					string log = string.Format("Comparison : {0} Check : {1} actual : {2}", this.Comparison, this.Value, mgmtobj[val]);
					if (this.Type == "String")
					{
						switch (Comparison.ToUpperInvariant())
						{
							case "EQUALTO":
								result = this.Value == Convert.ToString(mgmtobj[keymap[this.Name]]);
								arresult.AppRuleResult.Add(Convert.ToInt32(result));
								Logger.WritePatchLog(patchloggerfile, level, string.Format("DeviceAttribute {0} result : {1}", log, result));
								break;
							default:
								Logger.WriteBARLog("DeviceAttribute Type " + Type + " Comparison " + Comparison + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
								break;
						}
					}
					else if (this.Type == "Version")
					{
						// Version rules compare against SysUtility.GetOSVersion rather than the
						// WMI property, and the log string is rebuilt with that value. A malformed
						// Value makes new Version throw, which lands in the catch.
						Version version = SysUtility.GetOSVersion();
						log = string.Format("Comparison : {0} Check : {1} actual : {2}", this.Comparison, this.Value, version);
						Version checkversion = new Version(this.Value);
						switch (Comparison.ToUpperInvariant())
						{
							case "GREATERTHAN":
								result = version > checkversion;
								arresult.AppRuleResult.Add(Convert.ToInt32(result));
								Logger.WritePatchLog(patchloggerfile, level, string.Format("DeviceAttribute {0} result : {1}", log, result));
								break;
							case "GREATERTHANOREQUALTO":
								result = version >= checkversion;
								arresult.AppRuleResult.Add(Convert.ToInt32(result));
								Logger.WritePatchLog(patchloggerfile, level, string.Format("DeviceAttribute {0} result : {1}", log, result));
								break;
							case "EQUALTO":
								result = version == checkversion;
								arresult.AppRuleResult.Add(Convert.ToInt32(result));
								Logger.WritePatchLog(patchloggerfile, level, string.Format("DeviceAttribute {0} result : {1}", log, result));
								break;
							case "LESSTHAN":
								result = version < checkversion;
								arresult.AppRuleResult.Add(Convert.ToInt32(result));
								Logger.WritePatchLog(patchloggerfile, level, string.Format("DeviceAttribute {0} result : {1}", log, result));
								break;
							case "LESSTHANOREQUALTO":
								result = version <= checkversion;
								arresult.AppRuleResult.Add(Convert.ToInt32(result));
								Logger.WritePatchLog(patchloggerfile, level, string.Format("DeviceAttribute {0} result : {1}", log, result));
								break;
							default:
								Logger.WriteBARLog("DeviceAttribute Comparison " + Comparison + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
								break;
						}
					}
					else
					{
						Logger.WriteBARLog("DeviceAttribute Type " + Type + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
					}
				}
				else {
					// nameval stays null for unknown names. Convert.ToString turns null into an
					// empty string, so an EqualTo check then passes only when Value is empty.
					object nameval = null;
					switch(Name){
						case "HonorWufBDeferrals":
							nameval = RegUtil.GetRegValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "HonorWufBDeferrals");
							break;
						case "ProductType":
							nameval = RegUtil.GetRegValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType");
							break;
						case "IsRemoteDesktopSessionHost":
							// IsRemoteDesktopSessionHost reads TerminalServerMode from the
							// Terminal Services WMI namespace instead of the default one.
							ManagementObject tsmgmtobj = WMIUtil.RunQuery(@"ROOT\CIMV2\TerminalServices", "SELECT * FROM Win32_TerminalServiceSetting")[0];
							nameval = tsmgmtobj["TerminalServerMode"];
							break;
						default:
							Logger.WriteBARLog("DeviceAttribute Type " + Type + " Comparison " + Comparison + " Name " + Name + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
							break;
					}
					// Names outside keymap support only the String type. Any other Type adds no
					// entry and writes no log.
					if (this.Type == "String")
					{
						switch (Comparison.ToUpperInvariant())
						{
							case "EQUALTO":
								result = this.Value == Convert.ToString(nameval);
								arresult.AppRuleResult.Add(Convert.ToInt32(result));
								Logger.WritePatchLog(patchloggerfile, level, string.Format("DeviceAttribute result : {0}", result));
								break;
							default:
								Logger.WriteBARLog("DeviceAttribute Type " + Type + " Comparison " + Comparison + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
								break;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.WriteBARLog("DeviceAttribute Comparison " + Comparison + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + " Error " + e.Message + ".");
			}
		}
	}
}
