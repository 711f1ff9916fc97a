/*
 * Checks a licensing policy value named by an XML rule against expected data and appends 1 or 0 to
 * ARResult. The constructor turns the Data attribute into a number once. Compare initializes
 * WinLicMgr and looks the Value name up in SlDATA, while Compare_old reads the same kind of value
 * straight from the ProductPolicy registry blob.
 */
using System;
using System.Text;
using System.Xml;
using PatchScanner.Helper;

namespace PatchScanner.BasicApplicability
{
	public class PolicyOptions
	{
		public string Comparison
		{
			get; set;
		}

		public string Data
		{
			get; set;
		}

		public string Value
		{
			get; set;
		}

		ushort cmpdata = 0;

		public PolicyOptions(XmlNode xnode)
		{
			foreach (XmlAttribute attr in xnode.Attributes)
			{
				if (attr.LocalName == "Comparison")
				{
					this.Comparison = attr.Value;
				}
				else if (attr.LocalName == "Value")
				{
					this.Value = attr.Value;
				}
				else if (attr.LocalName == "Data")
				{
					this.Data = attr.Value;
					if (Data.Length == 2)
					{
						// Each character is taken as its offset from '0' and the first is weighted
						// by 16, e.g. "12" gives 1*16+2 = 18. Other lengths leave cmpdata at 0.
						cmpdata = (ushort)((Data[0] - 48) * 16 + (Data[1] - 48));
					}
					else if (Data.Length == 1)
					{
						cmpdata = (ushort)((Data[0] - 48));
					}
				}
			}
		}

		public void Compare_old(ref ARResult arresult)
		{
			bool result = false;

			object obj = RegUtil.GetRegValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductPolicy");
			byte[] rawdata = (byte[])obj;
			// The first 36 bytes of the blob are skipped before the rest is read as UTF-16 text.
			byte[] data = new byte[rawdata.Length - 36];
			System.Buffer.BlockCopy(rawdata, 36, data, 0, rawdata.Length - 36);
			string str = Encoding.Unicode.GetString(data);
			string[] arr = str.Split(new string[] { Value }, StringSplitOptions.None);
			// The policy's value is the first character after the name, read as its numeric
			// character code.
			ushort num = arr[1][0];
			switch (Comparison)
			{
				case "EqualTo":
					if (num == cmpdata)
						result = true;
					break;
			}
			if (result)
				arresult.AppRuleResult.Add(1);
			else
				arresult.AppRuleResult.Add(0);
		}

		public void Compare(string patchloggerfile, int level, ref ARResult arresult)
		{
			bool result = false;
			string log = string.Empty;
			WinLicMgr.Initialize();

			// Only a matched entry has a non-null Name. With no match, or with any Comparison
			// other than EqualTo, a 0 is recorded.
			var data = WinLicMgr.SlDATA.Find(os => os.Name == this.Value);

			if (data.Name != null)
			{
				log = log + "Comparison : " + this.Comparison;

				switch (Comparison)
				{
					case "EqualTo":
						ushort num = Convert.ToUInt16(data.value);
						if (num == cmpdata)
							result = true;
						log+=string.Format(" Check : {0} actual : {1}", cmpdata, num);
						break;
				}
			}

			if (result)
				arresult.AppRuleResult.Add(1);
			else
				arresult.AppRuleResult.Add(0);

			Logger.WritePatchLog(patchloggerfile, level, string.Format("PolicyOptions {0} result : {1}", log, result));
		}
	}
}
