/*
 * Reads a DWORD registry value named by an XML rule, compares it as a 32-bit integer with the
 * rule's Data, and appends 0 or 1 to ARResult. The XML constructor fills the fields. Compare reads
 * the Value name under Key\Subkey and takes Comparison again from the node it is given.
 */
using System;
using System.IO;
using System.Xml;

namespace PatchScanner.Helper
{
	[Serializable]
	public class RegDword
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


		public RegDword()
		{ }

		public RegDword(bool regtype32, string key, string subkey, string value, string data)
		{
			this.RegType32 = regtype32;
			this.Key = key;
			this.Subkey = subkey;
			this.Value = value;
			this.Data = data;
		}

		public RegDword(XmlNode xnode)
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
			// The registry value is converted before the Comparison check. A null value converts
			// to 0, so a missing value compares as zero.
			int regval = Convert.ToInt32(RegUtil.GetRegValue(Key + @"\" + this.Subkey, this.Value));
			bool result = false;
			// Comparison is re-read from the node passed to Compare, overriding whatever the
			// constructor set. Without the attribute, a 0 is recorded and nothing is logged.
			if (xnode.Attributes["Comparison"] != null)
			{
				this.Comparison = xnode.Attributes["Comparison"].Value;
				string log = string.Format("Comparison : {0} Check : {1} actual : {2} ", this.Comparison, this.Data, regval);
				switch (this.Comparison)
				{
					case "EqualTo":
						// Data is parsed in each case, so non-numeric Data throws out of Compare.
						// For example, a stored 2 with Data "1" gives GreaterThan true and EqualTo
						// false.
						result = (regval.Equals(Convert.ToInt32(this.Data)));
						if (result)
							arresult.AppRuleResult.Add(1);
						else
							arresult.AppRuleResult.Add(0);
						break;
					case "GreaterThan":
						result = regval > Convert.ToInt32(this.Data);
						if (result)
							arresult.AppRuleResult.Add(1);
						else
							arresult.AppRuleResult.Add(0);
						break;
					case "GreaterThanOrEqualTo":
						result = (regval >= Convert.ToInt32(this.Data));
						if (result)
							arresult.AppRuleResult.Add(1);
						else
							arresult.AppRuleResult.Add(0);
						break;
					case "LessThan":
						result = regval < Convert.ToInt32(this.Data);

						if (result)
							arresult.AppRuleResult.Add(1);
						else
							arresult.AppRuleResult.Add(0);
						break;
					case "LessThanOrEqualTo":
						result = (regval <= Convert.ToInt32(this.Data));
						if (result)
							arresult.AppRuleResult.Add(1);
						else
							arresult.AppRuleResult.Add(0);
						break;
					// Comparison names are matched case-sensitively. An unknown one adds no entry
					// but still logs a false result below.
					default:
						Logger.WriteBARLog("RegDword Comparison " + Comparison + " not found file " + Path.GetFileName(xnode.BaseURI) + " nodexml : " + xnode.OuterXml + ".");
						break;
				}
				Logger.WritePatchLog(patchloggerfile, level, string.Format("RegDword {0} result : {1}", log, result));
			}
			else
			{
				arresult.AppRuleResult.Add(0);
			}
		}
	}
}
