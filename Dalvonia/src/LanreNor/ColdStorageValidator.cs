using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace LanreNor
{
    // Tells whether a file belongs to a cold-storage selection of Data.xml: its nearest selection
    // item (the deepest one holding it) is an included item marked IsColdStorage="1" whose masks
    // take the file's extension.
    public class ColdStorageValidator
    {
        private readonly DataXmlSelection _selection;

        public ColdStorageValidator(string sDataXmlPath)
        {
            _selection = new DataXmlSelection(sDataXmlPath);
        }

        public bool IsColdStorageFile(string sFilePath, bool bFollowJunctions)
        {
            DataXmlSelection.Item item = _selection.FindNearest(sFilePath, bFollowJunctions);
            return item != null && !item.bExclude && item.bColdStorage && item.TakesExtension(sFilePath);
        }
    }

    // The items of a Data.xml (path, include or exclude, masks, cold storage, OCR language), and the
    // nearest item of a path.
    internal class DataXmlSelection
    {
        internal class Item
        {
            public string sPath;
            public bool bFolder;
            public bool bExclude;
            public bool bColdStorage;
            public bool bOCR;
            public int nLanguage;
            public int nMaskType;
            public List<string> lstMasks = new List<string>();

            // Mask type 0 lists the extensions taken; 1 and 2 list those left out.
            public bool TakesExtension(string sFilePath)
            {
                if (lstMasks.Count == 0)
                    return true;
                string extension = Path.GetExtension(sFilePath);
                bool bListed = false;
                foreach (string mask in lstMasks)
                {
                    string maskExtension = mask.Trim().TrimStart('*');
                    if (!maskExtension.StartsWith("."))
                        maskExtension = "." + maskExtension;
                    if (string.Equals(maskExtension, extension, StringComparison.OrdinalIgnoreCase))
                    {
                        bListed = true;
                        break;
                    }
                }
                return nMaskType == 0 ? bListed : !bListed;
            }
        }

        private readonly List<Item> _items = new List<Item>();

        public List<Item> Items
        {
            get { return _items; }
        }
        // The selection folders that are junctions, by their targets.
        private readonly List<KeyValuePair<string, Item>> _junctionTargets = new List<KeyValuePair<string, Item>>();

        public DataXmlSelection(string sDataXmlPath)
        {
            if (string.IsNullOrEmpty(sDataXmlPath) || !File.Exists(sDataXmlPath))
                return;
            XmlDocument doc = new XmlDocument();
            doc.Load(sDataXmlPath);
            foreach (XmlNode node in doc.GetElementsByTagName("Item"))
            {
                if (node.Attributes == null || node.Attributes["path"] == null)
                    continue;
                Item item = new Item();
                item.sPath = node.Attributes["path"].Value;
                if (VolumesPopulator.Instance().IsVolumePath(item.sPath))
                    item.sPath = VolumesPopulator.Instance().GetPath(item.sPath);
                item.bFolder = Attribute(node, "type") == "1";
                item.bExclude = Attribute(node, "exclude") == "1";
                item.bColdStorage = Attribute(node, "IsColdStorage") == "1";
                item.bOCR = Attribute(node, "ocr") == "1";
                int.TryParse(Attribute(node, "lang"), out item.nLanguage);
                int.TryParse(Attribute(node, "masktype"), out item.nMaskType);
                string masks = Attribute(node, "mask");
                if (!string.IsNullOrEmpty(masks))
                    item.lstMasks.AddRange(masks.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                _items.Add(item);

                if (item.bFolder)
                {
                    try
                    {
                        string target = JunctionPoint.GetTarget(item.sPath, true);
                        if (!string.IsNullOrEmpty(target))
                            _junctionTargets.Add(new KeyValuePair<string, Item>(target, item));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static string Attribute(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }

        private static bool Holds(string sItemPath, bool bFolder, string sPath)
        {
            string itemPath = sItemPath.TrimEnd('\\', '/');
            string path = sPath.TrimEnd('\\', '/');
            if (string.Equals(itemPath, path, StringComparison.OrdinalIgnoreCase))
                return true;
            return bFolder && path.Length > itemPath.Length && path.StartsWith(itemPath, StringComparison.OrdinalIgnoreCase)
                && (path[itemPath.Length] == '\\' || path[itemPath.Length] == '/' || itemPath.Length == 0);
        }

        // The deepest item holding the path; with bFollowJunctions a selection folder that is a
        // junction also holds what lies under its target.
        public Item FindNearest(string sPath, bool bFollowJunctions)
        {
            string path = PathHelper.TrimLongPathSymbol(sPath);
            Item nearest = null;
            int nearestLength = -1;
            foreach (Item item in _items)
            {
                if (Holds(item.sPath, item.bFolder, path) && item.sPath.Length > nearestLength)
                {
                    nearest = item;
                    nearestLength = item.sPath.Length;
                }
            }
            if (nearest == null && bFollowJunctions)
            {
                foreach (KeyValuePair<string, Item> target in _junctionTargets)
                {
                    if (Holds(target.Key, true, path) && target.Key.Length > nearestLength)
                    {
                        nearest = target.Value;
                        nearestLength = target.Key.Length;
                    }
                }
            }
            return nearest;
        }
    }
}
