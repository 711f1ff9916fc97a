/*
 * Records 1 in ARResult when the registry key Key\Subkey exists and 0 otherwise, then logs the
 * path and the outcome. The XML constructor fills the fields from the rule's attributes.
 */
using System;
using System.Xml;

namespace PatchScanner.Helper
{
	[Serializable]
	public class RegKeyExist
	{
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

		public RegKeyExist()
		{ }

		public RegKeyExist(XmlNode xnode)
		{
			foreach (XmlAttribute attr in xnode.Attributes)
			{
				if (attr.LocalName == "RegType32")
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
			}
		}

		public void GetResult(string patchloggerfile, int level, ref ARResult arresult)
		{
			// Only Key and Subkey form the path. A null Subkey leaves a trailing backslash, e.g.
			// Key "HKLM\A" gives "HKLM\A\".
			string regpath = Key + "\\" + Subkey;
			bool result = RegUtil.KeyExist(regpath);
			if (result)
				arresult.AppRuleResult.Add(1);
			else
				arresult.AppRuleResult.Add(0);
			Logger.WritePatchLog(patchloggerfile, level, string.Format("RegKeyExist {0} result : {1}", regpath, result));
		}
	}
}
