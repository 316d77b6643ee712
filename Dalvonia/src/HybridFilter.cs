/*
 * Holds one hybrid filter entry: a file or folder path, plus an optional include or exclude mask
 * and its compiled regex.
 */
using System.Text.RegularExpressions;
using System;
namespace Dalvonia
{
	public struct HybridFilter
	{
		public bool IsAllFiles
		{
			// Case-sensitive ordinal match against a sentinel path.
			get { return string.CompareOrdinal(Path, "$$ALL$$") == 0; }
		}

		public string Path
		{
			get;
			set;
		}

		public HybridFilterType Type
		{
			get;
			set;
		}

		public HybridFilterMaskType MaskType
		{
			get;
			set;
		}

		public string Mask
		{
			get;
			set;
		}

		public Regex RegularExpression
		{
			get;
			set;
		}

		public bool IsRegEx
		{
			get;
			set;
		}
	}
}
