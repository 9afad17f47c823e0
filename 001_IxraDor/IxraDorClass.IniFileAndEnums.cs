/*
 * Parses and writes INI-style text into an in-memory model, and declares the enumerations used by
 * the rest of the partial class. IniFile's loading constructor reads every line and matches it
 * against a key/value regex chosen by the escape flag. Each value goes into the top-level
 * IniParameters, or into the IniParameters of the most recent [section] header. IniSections and
 * IniParameters uppercase keys on every add and lookup, so names match regardless of case, and one
 * key may hold several values in insertion order. SaveFile writes the model back: top-level values
 * first, then each section, escaping values when the flag was set at load time.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

using System.IO;
using System.IO.Ports;

using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;



namespace IxraDor
{
	public partial class IxraDorClass
	{
		#region private classes 

		private class IniFile
		{

			/// <summary>
			/// Escape-mode line pattern. 'Port = COM3 ; serial' gives Key 'Port' and Value 'COM3',
			/// and the trailing comment is dropped. Inside the value, ':' or '=' only matches when
			/// preceded by a backslash, and a '#' or ';' preceded by a backslash is not taken as a
			/// comment. So a line like 'Dir=C:\x' matches nothing, and the constructor throws.
			/// </summary>
			private const string INI_SETTING_PATTERN_Escape = @"
						^\s*                        #accounts for leading spaces
						(?<Key>                     #start of key group
							[A-Za-z0-9_-]+          #key is made up of letters, digits and _ or -
						)                           
						\s*                         #accounts for spaces before delimiter                
						[=:]                        #delimiter may be a : or =
						\s*                         #spaces after delimiter
						(?<Value>                   #value group
							[^\s#;:=]+?             #at least one non-whitespace or comment character, lazy
							((?<=\\)[=:]|[^=:])*?   #doesnt match unescaped = or :, is lazy to exclude whitespace and comments
						)                           
						\s*                         #account for spaces before comment or after value
						((?<!\\)[#;].*)?            #a comment starting with # or ;
						$                           #end of string";

			/// <summary>
			/// No-escape pattern: the value may hold ':' and '=' freely. It is taken lazily up to
			/// trailing spaces, an unescaped '#' or ';' comment, or the end of the line, so 'Path =
			/// C:\dir ; x' gives Value 'C:\dir'.
			/// </summary>
			private const string INI_SETTING_PATTERN_NoEscape = @"
						^\s*                        #accounts for leading spaces
						(?<Key>                     #start of key group
							[A-Za-z0-9_-]+          #key is made up of letters, digits and _ or -
						)                           
						\s*                         #accounts for spaces before delimiter                
						[=:]                        #delimiter may be a : or =
						\s*                         #spaces after delimiter
						(?<Value>                   #value group
							[^\s#;:=]+?             #at least one non-whitespace or comment character, lazy
							.*?						#any char
						)                           
						\s*                         #account for spaces before comment or after value
						((?<!\\)[#;].*)?            #a comment starting with # or ;
						$                           #end of string";


			/// <summary>
			/// Used by the parameterless SaveFile. Both constructors leave it empty, including the
			/// loading one, so a caller must set it before that overload works.
			/// </summary>
			public string FilePath;

			/// <summary>
			/// Only the loading constructor sets this, so an IniFile built with the parameterless
			/// constructor saves values unescaped.
			/// </summary>
			private bool myUseEscapeChar;

			/// <summary>
			/// Sections holds each [name] block; Parameters holds the setting lines that come
			/// before the first header.
			/// </summary>
			public IniSections Sections;
			public IniParameters Parameters;

			public IniFile()
			{
				this.Sections = new IniSections();
				this.Parameters = new IniParameters();
				this.FilePath = string.Empty;
			}
			public void SaveFile()
			{
				if (string.IsNullOrEmpty(this.FilePath))
				{
					throw new InvalidOperationException("This INI record has no associated file.");
				}
				else
				{
					this.SaveFile(this.FilePath);
				}
			}
			public void SaveFile(string filePath)
			{
				// Opens with append set to false, so an existing file is overwritten;
				// Encoding.UTF8 makes the writer emit a byte-order mark first.
				using (TextWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
				{
					// Top-level values go first with no header, so reloading puts them back into
					// Parameters rather than into a section. A key with three values is written as
					// three KEY=value lines.
					foreach (KeyValuePair<string, List<string>> pair in this.Parameters)
					{
						foreach (string val in pair.Value)
							writer.WriteLine("{0}={1}", pair.Key.ToUpper(), Escape(val, this.myUseEscapeChar));
					}

					foreach (IniSection sec in this.Sections.Values)
					{
						// A blank line separates each section; the loader skips empty lines.
						writer.WriteLine();
						writer.WriteLine("[{0}]", sec.SectionName);

						foreach (KeyValuePair<string, List<string>> pair in sec.Parameters)
						{
							foreach (string val in pair.Value)
								writer.WriteLine("{0}={1}", pair.Key.ToUpper(), Escape(val, myUseEscapeChar));
						}
					}

					writer.Close();
				}
			}


			/// <summary>
			/// Reads the whole file into memory, then parses it line by line while
			/// currentParameters tracks where setting lines are stored.
			/// </summary>
			public IniFile(string filePath, bool useEscapeChar) : this()
			{
				this.myUseEscapeChar = useEscapeChar;

				List<string> lines = new List<string>();
				// Any exception while reading is caught and the lines read so far are kept, so a
				// missing file yields an empty model rather than an error.
				try
				{
					string line;
					using (TextReader tr = new StreamReader(filePath))
					{
						line = string.Empty;
						while ((line = tr.ReadLine()) != null)
						{
							lines.Add(line);
						}
						tr.Close();
					}
				}
				catch (Exception) {
				}

				string[] fileRead = lines.ToArray();

				// Starts at the top-level collection and switches at each header. For example,
				// 'A=1' before any header lands in Parameters, and 'B=2' after '[Net]' lands under
				// Sections["NET"].
				IniParameters currentParameters = this.Parameters;
				Regex rx;


                // IgnorePatternWhitespace is required: it drops the layout spaces and the # notes
                // written inside the pattern constants.
                rx = new Regex(useEscapeChar ? INI_SETTING_PATTERN_Escape : INI_SETTING_PATTERN_NoEscape, RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

                foreach (string item in fileRead)
				{
					if (item == string.Empty)
					{
						continue;
					}

					item.Trim();

					// Lines whose very first character is '#', ';' or '-' are skipped here;
					// comments preceded by spaces are caught by isCommentLine below.
					if (item.IndexOfAny(new char[] { '#', ';', '-' }) == 0)
						continue;

					Match m = rx.Match(item);
					// A header is '[name]' with optional surrounding spaces and an optional
					// trailing comment; the name cannot contain brackets.
					Match groupMatch = Regex.Match(item, @"^\s*\[(?<Name>[^\[\]]+)\]\s*([#;].*)?$");
					// Also matches empty or whitespace-only lines, so those pass without error.
					bool isCommentLine = Regex.IsMatch(item, @"^\s*([#;].*)?$");

					// Repeated keys are not replaced: each occurrence appends another value to the
					// list under the uppercased key.
					if (m.Success)
					{
						string key = m.Groups["Key"].Value.ToUpper();
						string value = m.Groups["Value"].Value;
						currentParameters.Add(key, Unescape(value, myUseEscapeChar));

					}
					else if (groupMatch.Success)
					{
						IniSection grp = new IniSection(groupMatch.Groups["Name"].Value);
						currentParameters = grp.Parameters;
						// IniSections.Add uses Dictionary.Add on the uppercased name, so a second
						// header with the same name in any case throws ArgumentException.
						this.Sections.Add(grp);
					}
					//Comments would also end up in the else, and thus we must ignore them
					else if (!isCommentLine)
					{
						// A line that is not a setting, a header, a comment or blank ends the
						// constructor with this exception.
						throw new System.IO.EndOfStreamException("Input file contains incorrect formatting!");
					}
				}

			}

			/// <summary>
			/// The getter returns a fresh empty list when the section or key is missing, so adding
			/// to that list stores nothing. The setter appends each value to those already stored
			/// rather than replacing them, and creates the section when needed.
			/// </summary>
			public List<string> this[string sectionName, string key]
			{
				get
				{
					if (this.Sections.ContainsKey(sectionName))
					{
						if (this.Sections[sectionName].Parameters.ContainsKey(key))
							return this.Sections[sectionName].Parameters[key];
					}
					return new List<string>();
				}
				set
				{
					if (this.Sections.ContainsKey(sectionName))
					{
						IniParameters pr = this.Sections[sectionName].Parameters;
						foreach (string val in value)
						{
							pr.Add(key, val);
						}

					}
					else
					{
						IniSection grp = new IniSection(sectionName);
						foreach (string val in value)
						{
							grp.Parameters.Add(key, val);
						}
						this.Sections.Add(grp);
					}

				}
			}

			/// <summary>
			/// Same rules as the two-key indexer, applied to the top-level parameters.
			/// </summary>
			public List<string> this[string key]
			{
				get
				{
					if (this.Parameters.ContainsKey(key))
						return Parameters[key];
					return new List<string>();
				}
				set
				{
					foreach (string val in value)
						Parameters.Add(key, val);
				}
			}

			/// <summary>
			/// Only the first value stored under the key is parsed, via IntTryParse. A missing
			/// section, a missing key or text that fails to parse yields defVal. Example: KEY
			/// holding '7' and '9' returns 7.
			/// </summary>
			public int GetInt(string sectionName, string key, int defVal)
			{
				int ret;
				if ((Sections.ContainsKey(sectionName) && Sections[sectionName].Parameters.ContainsKey(key) && IntTryParse(Sections[sectionName].Parameters[key][0], out ret)))
				{
					return ret;
				}
				return defVal;
			}


            #region static helper functions using delegates

            /// <summary>
            /// Prefixes '#', ';', ':', '\' and '=' with a backslash, and turns CR, LF and tab into
            /// the two-character forms \r, \n and \t. A value then stays on one line and cannot be
            /// read back as a comment or delimiter. Example: 'a=b;c' becomes 'a\=b\;c'.
            /// </summary>
            private static string Escape(string value, bool useEscapeChar)
			{
				if (!useEscapeChar)
				{
					return value;
				}
				else
				{
					string rgxPattern = @"[#;:\\=\t\r\n]";
					return Regex.Replace(value, rgxPattern, delegate (Match m) {

						string x = m.Value;
						if (x == "\r")
						{
							return @"\r";
						}
						else if (x == "\n")
							return @"\n";
						else if (x == "\t")
							return @"\t";
						else
							return @"\" + x;
					});
				}
			}
			/// <summary>
			/// Reverses Escape. A backslash followed by one of # ; : \ = yields that character, and
			/// \r, \n, \t yield the control characters. Any other backslash is left in place.
			/// Example: 'a\=b\;c' becomes 'a=b;c'.
			/// </summary>
			private static string Unescape(string value, bool useEscapeChar)
			{
				if (!useEscapeChar)
				{
					return value;
				}
				else
				{
					string rgxPattern = @"\\([#;:\\=trn])";
					return Regex.Replace(value, rgxPattern, delegate (Match m) {
						string x = m.Groups[1].Value;
						if (x == "r")
						{
							return "\r";
						}
						else if (x == "n")
							return "\n";
						else if (x == "t")
							return "\t";
						else
							return x;
					});
				}
			}

            #endregion

        }

        /// <summary>
        /// SectionName keeps the case it was read or created with, and SaveFile writes it that way,
        /// while the IniSections key is uppercased.
        /// </summary>
        private class IniSection
        {
            public IniParameters Parameters;
            public string SectionName;

            public IniSection(string sectionName)
            {
                this.SectionName = sectionName;
                Parameters = new IniParameters();
            }
        }

        /// <summary>
        /// Keys are stored uppercased. The new and hiding members only run when the object is used
        /// through the IniSections type; through a Dictionary&lt;string, IniSection&gt; reference,
        /// the base members run without uppercasing.
        /// </summary>
        private class IniSections : Dictionary<string, IniSection>
        {
            public void Add(IniSection section)
            {
                base.Add(section.SectionName.ToUpper(), section);
            }

            public void Add(string name, IniSection section)
            {
                // A null or empty name skips the check. Otherwise the name must equal SectionName
                // ignoring case; either way the stored key comes from SectionName.
                if (!string.IsNullOrEmpty(name) && !section.SectionName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                {
                    throw new ArgumentOutOfRangeException("Name must be same as section name");
                }
                else
                {
                    this.Add(section);
                }
            }

            public bool ContainsKey(string key)
            {
                return base.ContainsKey(key.ToUpper());
            }

            public new IniSection this[string key]
            {
                get { return base[key.ToUpper()]; }
                set { base[key.ToUpper()] = value; }
            }
        }

        /// <summary>
        /// Maps each key to a list of values and creates the list on the first Add for that key.
        /// Values keep insertion order, and duplicates are kept.
        /// </summary>
        private class MultiValueDictionary<TKey, TValue> : Dictionary<TKey, List<TValue>>
		{

			public void Add(TKey key, TValue value)
			{
				if (!ContainsKey(key))
					base.Add(key, new List<TValue>());

				this[key].Add(value);
			}
			/// <summary>
			/// An empty array still creates an empty list for the key.
			/// </summary>
			public void Add(TKey key, TValue[] value)
			{
				if (!this.ContainsKey(key))
					base.Add(key, new List<TValue>());

				foreach (TValue item in value)
				{
					this[key].Add(item);
				}

			}
			/// <summary>
			/// An unknown key throws KeyNotFoundException, as the Dictionary indexer does.
			/// </summary>
			public List<TValue> GetValuesForKey(TKey key)
			{
				return this[key];
			}

		}

		/// <summary>
		/// Uppercases keys on add, lookup and indexing, so 'port' and 'PORT' share one list. The
		/// same hiding caveat as IniSections applies.
		/// </summary>
		private class IniParameters : MultiValueDictionary<string, string>
		{

			public void Add(string key, string value)
			{
				base.Add(key.ToUpper(), value);
			}

			public bool ContainsKey(string key)
			{
				return base.ContainsKey(key.ToUpper());
			}

			public new List<string> this[string key]
			{
				get { return base[key.ToUpper()]; }
				set { base[key.ToUpper()] = value; }
			}

		}
		#endregion

		#region enums area

		private enum CheckDevMOFmode
		{
			CMOF_CHECK_ONLY,
			CMOF_DO_MOF
		}


		private enum CheckNSTmode : int
        {
			NST_RESET,
			NST_REMEMBER,
            NST_CHECK
		}


		/// <summary>
		/// The first block takes implicit values 0 through 54 (MFUN_Rsl is 0, MFUN_IER is 54), so
		/// inserting a member there shifts every later value. The MFUN_MEB_ members are fixed at
		/// 1001 through 1080.
		/// </summary>
		public enum MeasurementFunction
		{
			MFUN_Rsl,
			MFUN_RSF,
			MFUN_RSV,
			MFUN_Riso,
			MFUN_Rlt,
			MFUN_RIS,
			MFUN_RIF,
			MFUN_Iea,
			MFUN_IES,
			MFUN_IEQ,
			MFUN_IEF,
			MFUN_Idiff,
			MFUN_Idiff_P,
			MFUN_Idiff_Z,
			MFUN_Ipr,
			MFUN_Ipr_P,
			MFUN_IPD,
			MFUN_UES,
			MFUN_UEQ,
			MFUN_UEN,
			MFUN_USO,
			MFUN_USOAC,
			MFUN_UNP,
			MFUN_UIM,
			MFUN_UL1_O,
			MFUN_UL1,
			MFUN_UL2,
			MFUN_UL3,
			MFUN_IL1,
			MFUN_IL2,
			MFUN_IL3,
			MFUN_PL1,
			MFUN_PL2,
			MFUN_PL3,
			MFUN_Temp,
			MFUN_TML,
			MFUN_TMH,
			MFUN_I_Zng,
			MFUN_Durch,
			MFUN_CLM,
			MFUN_CLL,
			MFUN_CLH,
			MFUN_ROT,
			MFUN_IDZcalPre,
			MFUN_IDZcal,
			MFUN_RCD_t,
			MFUN_RCD_I,
			MFUN_RIV,
			MFUN_USD,
			MFUN_SL1,
			MFUN_QL1,
			MFUN_RZL,
			MFUN_RZF,
			MFUN_RIX,
			MFUN_IER,
			MFUN_MEB_RSL_Auto = 1001,
			MFUN_MEB_RSL_Auto_Fest = 1002,
			MFUN_MEB_RSL_Auto_Netz = 1003,
			MFUN_MEB_RSL_P200 = 1004,
			MFUN_MEB_RSL_P200_Fest = 1005,
			MFUN_MEB_RSL_P200_Netz = 1006,
			MFUN_MEB_RSL_N200 = 1007,
			MFUN_MEB_RSL_N200_Fest = 1008,
			MFUN_MEB_RSL_N200_Netz = 1009,
			MFUN_MEB_RISO_500_LNPE = 1010,
			MFUN_MEB_RISO_500_LNS = 1011,
			MFUN_MEB_RISO_500_SPE = 1012,
			MFUN_MEB_RISO_500_LN = 1013,
			MFUN_MEB_RISO_500_SGnd = 1014,
			MFUN_MEB_RISO_250_LNPE = 1015,
			MFUN_MEB_RISO_250_LNS = 1016,
			MFUN_MEB_RISO_250_SPE = 1017,
			MFUN_MEB_RISO_250_LN = 1018,
			MFUN_MEB_RISO_250_SGnd = 1019,
			MFUN_MEB_ISL_DIFF_LN = 1020,
			MFUN_MEB_ISL_DIFF_NL = 1021,
			MFUN_MEB_ISL_EA_Bsch = 1022,
			MFUN_MEB_ISL_EA = 1023,
			MFUN_MEB_ISL_Z_Diff = 1024,
			MFUN_MEB_ISL_Z_Dir = 1025,
			MFUN_MEB_IB_LN = 1026,
			MFUN_MEB_IB_NL = 1027,
			MFUN_MEB_IB_EA_Besch = 1028,
			MFUN_MEB_IB_EA = 1029,
			MFUN_MEB_RCD_S_30_t = 1030,
			MFUN_MEB_RCD_S_30_I = 1031,
			MFUN_MEB_RCD_S_30_SL = 1032,
			MFUN_MEB_RCD_S_30_Taste = 1033,
			MFUN_MEB_RCD_S_30_Trenn = 1034,
			MFUN_MEB_RCD_30_t = 1035,
			MFUN_MEB_RCD_30_I = 1036,
			MFUN_MEB_RCD_S_10_t = 1037,
			MFUN_MEB_RCD_S_10_I = 1038,
			MFUN_MEB_RCD_S_10_SL = 1039,
			MFUN_MEB_RCD_S_10_Taste = 1040,
			MFUN_MEB_RCD_S_10_Trenn = 1041,
			MFUN_MEB_RCD_10_t = 1042,
			MFUN_MEB_RCD_10_I = 1043,
			MFUN_MEB_P = 1044,
			MFUN_MEB_S = 1045,
			MFUN_MEB_Q = 1046,
			MFUN_MEB_U = 1047,
			MFUN_MEB_U_SPE = 1048,
			MFUN_MEB_I = 1049,
			MFUN_MEB_IZ = 1050,
			MFUN_MEB_Uext_AC = 1051,
			MFUN_MEB_Uext_DC = 1052,
			MFUN_MEB_Uext_ACDC = 1053,
			MFUN_MEB_IGA_DIFF_LN = 1054,
			MFUN_MEB_IGA_DIFF_NL = 1055,
			MFUN_MEB_IGA_EA = 1056,
			MFUN_MEB_IANW_LN = 1057,
			MFUN_MEB_IANW_NL = 1058,
			MFUN_MEB_IANW_EA = 1059,
			MFUN_MEB_RCD_S_30_LN = 1060,
			MFUN_MEB_RCD_S_10_LN = 1061,
			MFUN_MEB_RCD_100_t = 1062,
			MFUN_MEB_RCD_100_I = 1063,
			MFUN_MEB_RCD_300_t = 1064,
			MFUN_MEB_RCD_300_I = 1065,
			MFUN_MEB_RCD_500_t = 1066,
			MFUN_MEB_RCD_500_I = 1067,
			MFUN_MEB_RCD_B_DC_10_t = 1068,
			MFUN_MEB_RCD_B_DC_10_I = 1069,
			MFUN_MEB_RCD_B_DC_30_t = 1070,
			MFUN_MEB_RCD_B_DC_30_I = 1071,
			MFUN_MEB_RCD_B_DC_100_t = 1072,
			MFUN_MEB_RCD_B_DC_100_I = 1073,
			MFUN_MEB_RCD_B_DC_300_t = 1074,
			MFUN_MEB_RCD_B_DC_300_I = 1075,
			MFUN_MEB_RCD_B_DC_500_t = 1076,
			MFUN_MEB_RCD_B_DC_500_I = 1077,
			MFUN_MEB_RSL_P10A = 1078,
			MFUN_MEB_RSL_P10A_Fest = 1079,
			MFUN_MEB_RSL_P10A_Netz = 1080
		}

		/// <summary>
		/// Values 0 to 5 come first. MVAL_Error and MVAL_MainsShortcircuit are both 100, so they
		/// compare equal and cannot both be case labels in one switch. Counting resumes from there:
		/// MVAL_MainsOverload is 101 and MVAL_DeviceCommandError8 is 119.
		/// </summary>
		public enum MeasurementValueState
		{
			MVAL_NoValue,
			MVAL_OK,
			MVAL_AboveMaximum,
			MVAL_BelowMinumim,
			MVAL_RCDWaitForTrigger,
			MVAL_RCDWaitForSwitch,
			MVAL_Error = 100,
			MVAL_MainsShortcircuit = 100,
			MVAL_MainsOverload,
			MVAL_MeasuringError,
			MVAL_CommunicationError,
			MVAL_NotDeviceMeasurement,
			MVAL_IDiffError,
			MVAL_TestDevNotConnected,
			MVAL_LNPE_REV,
			MVAL_LNPE_HV,
			MVAL_FunctionReentry,
			MVAL_BlockedInUpdateReload,
			MVAL_DeviceMalfunction,
			MVAL_IncorrectAnswer,
			MVAL_MeasuringStopped,
			MVAL_ErrModuleRCD,
			MVAL_OpenRCD,
			MVAL_RSLAutoImpulseErr,
			MVAL_DevInternalErr,
			MVAL_DeviceCommandError1,
			MVAL_DeviceCommandError8,
			MVAL_internal_MainsSwitchedON = 1000
		}

		/// <summary>
		/// mxNONE, mxMIN and mxMAX are 0, 1 and 2, and the S3N_ bits start at 4 so they can be ORed
		/// in. Traced: mxS3N_MAX_3N is 2|4 = 6, mxS3N_CUR is 2|8 = 10, mxS3N_MIN is 1|16 = 17, and
		/// mxS3N_MAX is 2|32 = 34.
		/// </summary>
		private enum MinMaxMode
		{
			mxNONE,
			mxMIN,
			mxMAX,
			S3N_MAX_3N = 4,
			S3N_CUR = 8,
			S3N_MIN = 16,
			S3N_MAX = 32,

			mxS3N_MAX_3N = mxMAX | S3N_MAX_3N,
			mxS3N_CUR = mxMAX | S3N_CUR,
			mxS3N_MIN = mxMIN | S3N_MIN,
			mxS3N_MAX = mxMAX | S3N_MAX
		}

		/// <summary>
		/// ERR_OK is 0 and the errors count up to ERR_NO_COM at 19. ERR_OK_MPI530 is set apart at
		/// 1000, so it is not equal to ERR_OK.
		/// </summary>
		private enum PCDOCWDR_ERR_CODES
		{
			ERR_OK,
			ERR_OPEN_COM,
			ERR_WRITE_COM,
			ERR_READ_COM,
			ERR_TIMEOUT,
			ERR_TRANSMISSION,
			ERR_OPEN_FILE,
			ERR_READ_FILE,
			ERR_CREATE_FILE,
			ERR_WRITE_FILE,
			ERR_COMMAND,
			ERR_EMPTY,
			ERR_DEVID,
			ERR_CHK,
			ERR_NODATA,
			ERR_NOMESS,
			ERR_EOF,
			MT5_FILE_FLAG,
			ERR_REPEAT,
			ERR_NO_COM,
			ERR_OK_MPI530 = 1000
		}

		/// <summary>
		/// Members carry explicit numbers out of order, so a member's place in the list says
		/// nothing about its value. NO_FIELD is 0, and IXRADOR_IS_BLOCK_MEASURED at 1000 lies above
		/// every other value, the highest of which is 371.
		/// </summary>
		private enum PCDOC_FIELDS
		{
			NO_FIELD,
			MT5_ID_Abteilung = 32,
			MT5_ID_CUSTOMER = 28,
			MT5_ID_DATE = 22,
			MT5_ID_Field1 = 34,
			MT5_ID_Field2 = 36,
			MT5_ID_GERAT = 24,
			MT5_ID_KLASS = 110,
			MT5_ID_M_FUNT_OK = 150,
			MT5_ID_M_IDIFF_LIM = 20,
			MT5_ID_M_IDIFF_OK = 157,
			MT5_ID_M_IDIFF_VAL = 19,
			MT5_ID_M_IEA_LIM = 12,
			MT5_ID_M_IEA_OK = 154,
			MT5_ID_M_IEA_VAL = 11,
			MT5_ID_M_IS_LIM = 14,
			MT5_ID_M_IS_OK = 155,
			MT5_ID_M_IS_VAL = 13,
			MT5_ID_M_PRUF_OK = 159,
			MT5_ID_M_RISO_LIM = 8,
			MT5_ID_M_RISO_OK = 153,
			MT5_ID_M_RISO_VAL = 7,
			MT5_ID_M_RSL_LIM = 4,
			MT5_ID_M_RSL_OK = 151,
			MT5_ID_M_RSL_VAL = 3,
			MT5_ID_MANUF = 25,
			MT5_ID_nameField1 = 33,
			MT5_ID_nameField2 = 35,
			MT5_ID_NR = 27,
			MT5_ID_ORT = 31,
			MT5_ID_S3N_Abbruch = 371,
			MT5_ID_S3N_AnwTeile = 280,
			MT5_ID_S3N_Bemerkung = 254,
			MT5_ID_S3N_DurchISO = 274,
			MT5_ID_S3N_ELV_Mess_ON = 333,
			MT5_ID_S3N_ELV_Teile = 332,
			MT5_ID_S3N_FactoryNumber = 370,
			MT5_ID_S3N_Heizlst = 223,
			MT5_ID_S3N_IEPA_L = 260,
			MT5_ID_S3N_IEPA_O = 273,
			MT5_ID_S3N_IEPA_V = 259,
			MT5_ID_S3N_IEPANAT_L = 262,
			MT5_ID_S3N_IEPANAT_O = 263,
			MT5_ID_S3N_IEPANAT_V = 261,
			MT5_ID_S3N_IES_L = 271,
			MT5_ID_S3N_IES_O = 272,
			MT5_ID_S3N_IES_V = 270,
			MT5_ID_S3N_IPAAC_L = 268,
			MT5_ID_S3N_IPAAC_O = 269,
			MT5_ID_S3N_IPAAC_V = 267,
			MT5_ID_S3N_IPADC_L = 265,
			MT5_ID_S3N_IPADC_O = 266,
			MT5_ID_S3N_IPADC_V = 264,
			MT5_ID_S3N_IS_ON = 328,
			MT5_ID_S3N_ISOIMP_AC_L = 337,
			MT5_ID_S3N_ISOIMP_AC_O = 338,
			MT5_ID_S3N_ISOIMP_AC_V = 336,
			MT5_ID_S3N_ISSSQ_LIM = 237,
			MT5_ID_S3N_ISSSQ_OK = 238,
			MT5_ID_S3N_ISSSQ_VAL = 236,
			MT5_ID_S3N_IZange = 253,
			MT5_ID_S3N_Leerlaufspannung = 297,
			MT5_ID_S3N_LeistungL1 = 246,
			MT5_ID_S3N_LeistungL2 = 247,
			MT5_ID_S3N_LeistungL3 = 248,
			MT5_ID_S3N_LeistungStb = 331,
			MT5_ID_S3N_Leitf_ON = 279,
			MT5_ID_S3N_Messungtype = 220,
			MT5_ID_S3N_MNorm = 258,
			MT5_ID_S3N_MorePE_ON = 276,
			MT5_ID_S3N_MPTH_ANSCH = 327,
			MT5_ID_S3N_Passwort = 256,
			MT5_ID_S3N_Prufer = 255,
			MT5_ID_S3N_Querschnitt = 222,
			MT5_ID_S3N_RCD_AC_I_L = 282,
			MT5_ID_S3N_RCD_AC_I_O = 283,
			MT5_ID_S3N_RCD_AC_I_V = 281,
			MT5_ID_S3N_RCD_AC_t_L = 285,
			MT5_ID_S3N_RCD_AC_t_O = 286,
			MT5_ID_S3N_RCD_AC_t_V = 284,
			MT5_ID_S3N_RCD_DC_I_L = 288,
			MT5_ID_S3N_RCD_DC_I_O = 289,
			MT5_ID_S3N_RCD_DC_I_V = 287,
			MT5_ID_S3N_RCD_DC_t_L = 291,
			MT5_ID_S3N_RCD_DC_t_O = 292,
			MT5_ID_S3N_RCD_DC_t_V = 290,
			MT5_ID_S3N_RCD_FUNK = 300,
			MT5_ID_S3N_RCD_IN = 299,
			MT5_ID_S3N_RCD_type = 298,
			MT5_ID_S3N_Riso_ON = 277,
			MT5_ID_S3N_RISOLN_LIM = 354,
			MT5_ID_S3N_RISOLN_OK = 355,
			MT5_ID_S3N_RISOLN_VAL = 353,
			MT5_ID_S3N_RISOLNLT_LIM = 231,
			MT5_ID_S3N_RISOLNLT_OK = 232,
			MT5_ID_S3N_RISOLNLT_VAL = 230,
			MT5_ID_S3N_RISOLNSSQ_LIM = 315,
			MT5_ID_S3N_RISOLNSSQ_OK = 316,
			MT5_ID_S3N_RISOLNSSQ_VAL = 314,
			MT5_ID_S3N_RISOLTPE_LIM = 348,
			MT5_ID_S3N_RISOLTPE_OK = 349,
			MT5_ID_S3N_RISOLTPE_VAL = 347,
			MT5_ID_S3N_RISOSGND_LIM = 351,
			MT5_ID_S3N_RISOSGND_OK = 352,
			MT5_ID_S3N_RISOSGND_VAL = 350,
			MT5_ID_S3N_RISOSSQPE_LIM = 234,
			MT5_ID_S3N_RISOSSQPE_OK = 235,
			MT5_ID_S3N_RISOSSQPE_VAL = 233,
			MT5_ID_S3N_RPE_ON = 275,
			MT5_ID_S3N_RSL_WP_L = 345,
			MT5_ID_S3N_RSL_WP_O = 346,
			MT5_ID_S3N_RSL_WP_V = 335,
			MT5_ID_S3N_Schlange = 221,
			MT5_ID_S3N_SpannungL1 = 240,
			MT5_ID_S3N_SpannungL2 = 241,
			MT5_ID_S3N_SpannungL3 = 242,
			MT5_ID_S3N_StromL1 = 243,
			MT5_ID_S3N_StromL2 = 244,
			MT5_ID_S3N_StromL3 = 245,
			MT5_ID_S3N_Temperatur = 250,
			MT5_ID_S3N_U0max_L = 294,
			MT5_ID_S3N_U0max_O = 295,
			MT5_ID_S3N_U0max_V = 293,
			MT5_ID_S3N_USGNDAC_L = 363,
			MT5_ID_S3N_USGNDAC_O = 364,
			MT5_ID_S3N_USGNDAC_V = 362,
			MT5_ID_S3N_USGNDDC_L = 366,
			MT5_ID_S3N_USGNDDC_O = 367,
			MT5_ID_S3N_USGNDDC_V = 365,
			MT5_ID_S3N_USTB_TRMS_L = 343,
			MT5_ID_S3N_USTB_TRMS_O = 344,
			MT5_ID_S3N_USTB_TRMS_V = 342,
			MT5_ID_S3N_Varistor_ON = 334,
			MT5_ID_S3N_Verdr_ON = 278,
			MT5_ID_S3N_ZANGE_ON = 368,
			MT5_ID_SP_ANSC = 123,
			MT5_ID_SP_AUFS = 124,
			MT5_ID_SP_GEHA = 122,
			MT5_ID_SP_ISOL = 121,
			MT5_ID_SP_SCHU = 120,
			MT5_ID_SP_SICHTPR = 125,
			MT5_ID_SP_SONS = 127,
			MT5_ID_TIME = 313,
			FLD700PS_PPERIOD = 312,
			IXRADOR_IS_BLOCK_MEASURED = 1000
		}

		private enum RCD_TrigType
		{
			RCD_TR_SL = 0,
			RCD_TR_Taste = 1,
			RCD_TR_LN = 2
		}

		/// <summary>
		/// Single bits up to 4096 plus INTERNAL at 32768, with the rest built by OR. Traced:
		/// S3DEV_1ST is 32|64|128|256 = 480, S3DEV_all is 1|2|4|16|8|480 = 511, S3DEV_nMEB is 495,
		/// S3DEV_n1ST is 31, and S3DEV_S2 and Scale_IDZ both equal S3DEV_S1N_1ST = 481. Scale_RCD
		/// is 480|512 = 992.
		/// </summary>
		private enum S3DEV_DEVTYPE : int
		{
			S3DEV_NONE = 0,

			S3DEV_S1N = 1,
			S3DEV_S3N = 2,
			S3DEV_MPT = 4,
			S3DEV_BSH = 8,
			S3DEV_MEB = 16,
			S3DEV_1ST_1ST = 32,
			S3DEV_1ST_1RT = 64,
			S3DEV_1ST_1LT = 128,
			S3DEV_1ST_TG1 = 256,

			OPT1ST_RCD = 512,
			OPT1ST_RCD500 = 1024,
			OPT1ST_Schutz10A = 2048,
			OPT1ST_Clamp = 4096,

			INTERNAL = 32768,

			S3DEV_1ST = S3DEV_1ST_1ST | S3DEV_1ST_1RT | S3DEV_1ST_1LT | S3DEV_1ST_TG1,

			S3DEV_S1NBSH = S3DEV_S1N | S3DEV_BSH,
			S3DEV_all = S3DEV_S1N | S3DEV_S3N | S3DEV_MPT | S3DEV_MEB | S3DEV_BSH | S3DEV_1ST,
			S3DEV_nMEB = S3DEV_S1N | S3DEV_S3N | S3DEV_MPT | S3DEV_BSH | S3DEV_1ST,
			S3DEV_nMEB_n1LT = S3DEV_S1N | S3DEV_S3N | S3DEV_MPT | S3DEV_BSH | S3DEV_1ST_1ST | S3DEV_1ST_1RT | S3DEV_1ST_TG1,
			S3DEV_n1ST = S3DEV_S1N | S3DEV_S3N | S3DEV_MPT | S3DEV_BSH | S3DEV_MEB,
			S3DEV_S1N_MEB = S3DEV_S1N | S3DEV_MEB,
			S3DEV_S1N_1ST = S3DEV_S1N | S3DEV_1ST,
			S3DEV_S3N_1ST = S3DEV_S3N | S3DEV_1ST,
			S3DEV_S1N_MEB_1ST = S3DEV_S1N_MEB | S3DEV_1ST,

			S3DEV_S2 = S3DEV_S1N_1ST,
			Scale_IDZ = S3DEV_S1N_1ST,
			Scale_ICA = S3DEV_1ST | OPT1ST_Clamp,
			Scale_RCD = S3DEV_1ST | OPT1ST_RCD,
			Scale_VA = S3DEV_1ST,
			Scale_ZSCH = S3DEV_1ST | OPT1ST_Schutz10A
		}

		/// <summary>
		/// Values are fixed at 48 through 53 rather than starting at 0.
		/// </summary>
		private enum S3DEV_NST : int
		{
			NST_OPEN = 48,
			NST_LS_8A = 49,
			NST_GT_8A = 50,
			NST_SHORTCIRCUIT = 51,
			NST_K1A_K1B_klebt = 52,
			NST_F3_F4_defekt = 53
		}

		private enum SQL_ColumnField_Type
		{
			FLDTYP_STRING,
			FLDTYP_DATETIME,
			FLDTYP_TIMESTAMP,
			FLDTYP_SPECIAL
		}
		
		private enum SQL_LIMIT_MODE
		{
			LIMIT_NONE,
			LIMIT_MIN,
			LIMIT_MAX
		}

		/// <summary>
		/// stepSTART is an alias of stepINIT, both 0, so stepTESTON is 1 and stepSTOP is 6.
		/// </summary>
		private enum stepRCD
		{
			stepINIT,
			stepSTART = stepINIT,
			stepTESTON,
			stepBREAK,
			stepTESTOFF,
			stepMES1,
			stepMES2,
			stepSTOP
		}

		/// <summary>
		/// Members take 0 through 4 in declaration order.
		/// </summary>
		private enum ThreadMEM_LOG_MEM_Modes
		{
			READING_DEV,
			READING_LOG,
			READING_MES,
			WRITING_DEV,
			WRITING_MES
		}

		#endregion
	}

}
