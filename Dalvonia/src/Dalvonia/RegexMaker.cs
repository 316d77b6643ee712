/*
 * Turns a semicolon-separated list of file wildcards into one case-insensitive regular expression,
 * and checks that a pattern compiles. MakeRegEx converts the wildcards, then validates the result
 * before handing it out.
 */
namespace Dalvonia
{
	using System;
	using System.Text.RegularExpressions;

	public class RegexMaker
	{
		#region Public
		/// <summary>
		/// A pattern counts as valid if matching it against an empty string throws nothing.
		/// </summary>
		public static bool IsValidRegEx(string pattern)
		{
			if(string.IsNullOrEmpty(pattern))
				return false;
			try
			{
				Regex.IsMatch("", pattern);
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		public static bool MakeRegEx(string inputPattern, out string RegexResult)
		{			
			if (string.IsNullOrEmpty(inputPattern))
			{
				RegexResult = string.Empty;
				return false;
			}
			string tmp = ConvertWildCardsToRegEx(inputPattern);
			if (IsValidRegEx(tmp) == true)
			{
				RegexResult = tmp;
				return true;
			}
			else
			{
				RegexResult = string.Empty;
				return false;
			}
		}

		public static string ConvertWildCardsToRegEx(string wildcards)
		{
			string result = string.Empty;
			wildcards = TrimTrailingSemiColon(wildcards);
			

			// Example: "*.txt;a?.log" gives "(?i:.*\.txt$)|(?i:.*a.\.log$)".
			foreach (string substring in wildcards.ToLower().Split(';'))
			{
				string tmp;
				// "*.*" becomes "*" so names without a dot also match.
				if (substring.Trim() == "*.*")
				{
					tmp = "*";
				}
				else
				{
					tmp = substring.Trim();
				}
				string wildcardPattern = Regex.Escape(tmp).Replace("\\*", ".*").Replace("\\?", ".") + "$";

				// Only the end of the name is anchored; a leading ".*" lets any prefix match.
				if (!wildcardPattern.StartsWith(".*", StringComparison.Ordinal))
                {
					wildcardPattern = ".*" + wildcardPattern;
                }

                if (result.Length > 0)
				{
					result += "|";
				}
				result += "(?i:" + wildcardPattern + ")";
			}

			return result;
		}

		private static string TrimTrailingSemiColon(string value)
		{
			int trimcount = 0;
			// Drops trailing semicolons and spaces, so "*.txt; ;" becomes "*.txt"; input made only
			// of these becomes empty and later yields "(?i:.*$)".
			for (int i = value.Length - 1; i >= 0; i--)
			{
				if (value[i] != ';' && value[i] != ' ')
				{
					break;
				}
				trimcount++;
			}
			if (trimcount > 0)
			{
				return value.Substring(0, value.Length - trimcount);
			}
			return value;
		}
		#endregion

	}
}
