using System;
using System.Collections.Generic;

namespace DalvoniaWatcher.GSFilters
{
    public enum FilterMode
    {
        Include = 0,
        Exclude = 1
    }

    // The kind of item a filter names, as Queue.xml writes it ("0" file, "1" folder).
    public enum ItemType
    {
        TypeFile = 0,
        TypeFolder = 1
    }

    // One selection filter of the watcher: a path included or excluded, with its masks.
    public class GsFilter
    {
        public string sItemPath;
        public FilterMode enumFilterMode;
        public ItemType enumItemType;
        public bool bIncludeSub;
        public bool bManualExclude;
        public bool bSkipWatch;
        public bool bIsColdStorage;
        public int nMaskType;
        public List<string> sMasks = new List<string>();
        public long lSizeMask = -99;
        public long lMDateMask = -99;
    }

    // Orders filters deepest path first, so the nearest filter of a path is met first.
    public class DepthComparer : IComparer<GsFilter>
    {
        public int Compare(GsFilter x, GsFilter y)
        {
            int depthX = Depth(x.sItemPath);
            int depthY = Depth(y.sItemPath);
            if (depthX != depthY)
                return depthY.CompareTo(depthX);
            return string.Compare(x.sItemPath, y.sItemPath, StringComparison.OrdinalIgnoreCase);
        }

        private static int Depth(string path)
        {
            int depth = 0;
            string trimmed = (path ?? string.Empty).TrimEnd('\\', '/');
            foreach (char c in trimmed)
            {
                if (c == '\\' || c == '/')
                    depth++;
            }
            return depth;
        }
    }

    // A file or folder named by a policy's include or exclude list, with the extensions it keeps
    // (all when Mask is empty) and its OCR language when it is an OCR selection.
    public class FileFilter
    {
        public string Path;
        public bool bIsFolder;
        public bool bIsColdStorage;
        public List<string> Mask;
        public bool bIsOCR;
        public Dalvonia.Core.OCR.Languages.LanguagesEnum OCRlanguage;
    }
}
