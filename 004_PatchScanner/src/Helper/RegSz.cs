/*
 * Reads a string registry value named by an XML rule, compares it with the rule's Data without
 * regard to case, and appends 0 or 1 to ARResult. Compare handles one key, and IteratingCompare
 * runs Compare once under each direct subkey of Key. Compare takes Comparison from the node passed
 * in, overriding the constructor's value.
 */
using System;
using System.IO;
using System.Xml;

namespace PatchScanner.Helper
{
	[Serializable]
	public class RegSz
	{
		public string Comparison
		{
			get; set;
		}

		public string MyProperty
		{
			get; set;
		}

		public string Data
		{
			get; set;
		}

		public string Key
		{
			get; set;
		}

		public bool RegType32
		{
			get; set;
		}

		public string Subkey
		{
			get; set;
		}

		public string Value
		{
			get; set;
		}

		public string RegData
		{
			get; set;
		}

		public RegSz()
		{ }

		public RegSz(bool regtype32, string key, string subkey, string value, string data)
		{
			this.RegType32 = regtype32;
			this.Key = key;
			this.Subkey = subkey;
			this.Value = value;
			this.Data = data;
		}

		public RegSz(XmlNode xnode)
		{
			foreach (XmlAttribute attr in xnode.Attributes)
			{
				if (attr.LocalName == "Comparison")
				{
					this.Comparison = attr.Value;
				}
				else if (attr.LocalName == "RegType32")
				{
					this.RegType32 = Convert.ToBoolean(attr.Value);
				}
				else if (attr.LocalName == "Key")
				{
					this.Key = attr.Value;
				}
				else if (attr.LocalName == "Subkey")
				{
					this.Subkey = attr.Value;
				}
				else if (attr.LocalName == "Value")
				{
					this.Value = attr.Value;
				}
				else if (attr.LocalName == "Data")
				{
					this.Data = attr.Value;
				}
				else if (attr.LocalName == "MyProperty")
				{
					this.MyProperty = attr.Value;
				}
			}
		}

		public void Compare(string patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
		{
			// Convert.ToString turns a missing value into an empty string, so Contains and
			// BeginsWith then pass only when Data is empty.
			string regval = Convert.ToString(RegUtil.GetRegValue(Key + @"\" + this.Subkey, this.Value));
			bool result = false;
			if (xnode.Attributes["Comparison"] != null)
			{
				this.Comparison = xnode.Attributes["Comparison"].Value;
				string log = "Comparison : " + Comparison + " Check : " + Data + " actual : " + regval + " ";
				switch (this.Comparison)
				{
					case "EqualTo":
						// Both sides are upper-cased with the invariant culture, so "Enabled"
						// equals "ENABLED".
						result = regval.ToUpperInvariant().Equals(this.Data.ToUpperInvariant());
						if (result)
							arresult.AppRuleResult.Add(1);
						else
							arresult.AppRuleResult.Add(0);
						break;
					case "Contains":
						result = regval.ToUpperInvariant().Contains(this.Data.ToUpperInvariant());
						if (result)
							arresult.AppRuleResult.Add(1);
						else
							arresult.AppRuleResult.Add(0);
						break;
					case "BeginsWith":
						result = regval.ToUpperInvariant().StartsWith(this.Data.ToUpperInvariant());
						if (result)
							arresult.AppRuleResult.Add(1);
						else
							arresult.AppRuleResult.Add(0);
						break;
					// An unknown comparison adds no entry but still logs a false result below.
					default:
						Logger.WriteBARLog("RegSz Comparison " + Comparison + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
						break;
				}
				Logger.WritePatchLog(patchloggerfile, level, string.Format("RegSz {0} result : {1}", log, result));
			}
			else
			{
				arresult.AppRuleResult.Add(0);
			}
		}

		/// <summary>
		/// Adds one entry per subkey for a known comparison, and none when Key has no subkeys. For
		/// example, Key "HKLM\X" with subkeys A and B checks HKLM\X\A\Subkey, then HKLM\X\B\Subkey.
		/// </summary>
		public void IteratingCompare(string patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
		{
			string baseKey = this.Key;
			string[] subkeys = RegUtil.GetSubKeys(Key);
			foreach (string sk in subkeys)
			{
				// Key is overwritten because Compare reads the field. After the loop it still
				// holds the last subkey's path.
				this.Key = baseKey + @"\" + sk;
				Compare(patchloggerfile, level, xnode, ref arresult);
			}
		}
	}
}
