/*
 * Checks the processor attributes of an XML rule node against the values this object holds and
 * appends 1 or 0 to ARResult. Every attribute present on the node must match. Absent ones are not
 * checked, so a node with none of them passes.
 */
using System;
using System.Xml;

namespace PatchScanner.Helper
{
	[Serializable]
	public class Processor
	{
		public string Architecture
		{
			get; set;
		}

		public string Level
		{
			get; set;
		}

		public string Revision
		{
			get; set;
		}

		public Processor()
		{ }

		public Processor(string architecture, string level, string revision)
		{
			this.Architecture = architecture;
			this.Level = level;
			this.Revision = revision;
		}

		public void Compare(string patchloggerfile, int level, XmlNode xnode, ref ARResult arresult)
		{
			// result starts true and is only ever cleared, which makes the attribute checks a
			// logical AND.
			bool result = true;
			string log = string.Empty;
			foreach (XmlAttribute attr in xnode.Attributes)
			{
				log = log + " " + attr.LocalName;
				if (attr.LocalName == "Architecture")
				{
					log = log + " Check : " + attr.Value + " actual : " + (Environment.Is64BitOperatingSystem ? "x64" : "x86");

					// "0" passes only on a 32-bit OS and "9" only on a 64-bit OS. Any other code
					// must equal the Architecture property exactly.
					switch (attr.Value)
					{
						case "0":
							if (Environment.Is64BitOperatingSystem)
								result = false;
							break;
						case "9":
							if (!Environment.Is64BitOperatingSystem)
								result = false;
							break;
						default:
							if (Architecture != attr.Value)
								result = false;
							break;
					}
				}
				else if (attr.LocalName == "Level")
				{
					log = log + " Level Check : " + attr.Value + " actual : " + Level;
					if (this.Level != attr.Value)
					{
						result = false;
					}
				}
				else if (attr.LocalName == "Revision")
				{
					log = log + " Revision Check : " + attr.Value + " actual : " + Revision;
					if (this.Revision != attr.Value)
					{
						result = false;
					}
				}
			}
			if (result)
				arresult.AppRuleResult.Add(1);
			else
				arresult.AppRuleResult.Add(0);

			Logger.WritePatchLog(patchloggerfile, level, string.Format("Processor {0} result : {1}", log, result));
		}
	}
}
