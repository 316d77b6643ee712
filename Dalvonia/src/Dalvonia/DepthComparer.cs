/*
 * Orders path strings so that one fixed key sorts first, deeper paths (more slash or backslash
 * separators) come before shallower ones, and paths of equal depth fall back to a case-insensitive
 * text comparison.
 */
namespace Dalvonia

{
    using System;
    using System.Collections.Generic;


	#region DepthComparer
	internal class DepthComparer: IComparer<string>
	{
		public DepthComparer() {}

		public int Compare(string X, string Y)
		{
			//folders with greater depth come first
			if (String.Compare(X, _GlobalGUID, true) == 0)
				return String.Compare(Y, _GlobalGUID, true) == 0 ? 0 : -1;
	
			if (String.Compare(Y, _GlobalGUID, true) == 0)
				return 1;
	
			// Trailing separators are trimmed so that "a/b/" and "a/b" both have depth 1.
			int depth1 = SlashCounter(X.TrimEnd('\\', '/'));
            int depth2 = SlashCounter(Y.TrimEnd('\\', '/'));

            if (depth1 > depth2)
                return -1;

            if (depth1 < depth2)
                return 1;

            return String.Compare(X, Y, true);
        }

        public static int SlashCounter(string stPath)
		{
			int result = 0;
			// The last character is never examined, so a final separator is not counted; an empty
			// string gives 0.
			for (int i=0; i<stPath.Length-1; i++)
			{
				if (stPath[i] == '/' || stPath[i] == '\\')
					result ++;
			}

			return result;
		}

		/// <summary>
		/// Matched case-insensitively in Compare.
		/// </summary>
		private static String _GlobalGUID = "962FB869-8795-4E99-AEC2-E0951F09B582";
	}
	#endregion

}
