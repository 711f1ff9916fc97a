/*
 * Records 1 in ARResult when a named value exists under Key\Subkey and 0 otherwise, passing the
 * rule's Type to the registry helper. The XML constructor fills the fields, mapping the Type
 * attribute to ValueType.
 */
using System;
using System.Xml;

namespace PatchScanner.Helper
{
	[Serializable]
	public class RegValueExists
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

		public string ValueType
		{
			get; set;
		}

		public RegValueExists()
		{ }

		public RegValueExists(XmlNode xnode)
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
				else if (attr.LocalName == "Type")
				{
					this.ValueType = attr.Value;
				}
			}
		}

		public void GetResult(string patchloggerfile, int level, ref ARResult arresult)
		{
			// regpath adds the value name only for the log. The check itself passes the key path
			// and the value name separately.
			string regpath = Key + "\\" + Subkey +"\\"+ Value;
			bool result = RegUtil.RegValueExist(Key + "\\" + Subkey, Value, ValueType);
			if (result)
				arresult.AppRuleResult.Add(1);
			else
				arresult.AppRuleResult.Add(0);
			Logger.WritePatchLog(patchloggerfile, level, string.Format("RegValueExists {0} result : {1}", regpath, result));
		}
	}
}
