using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;
using static Dalvonia.Core.OCR.Languages;

namespace Dalvonia
{
    // Data.xml from Policy.xml: the data categories set to 1 under Policy/Data (and those of the
    // cold-storage mask CSSS), the custom items (item, itemCS for cold storage, itemOCR for OCR) and
    // the custom excludes become rule items, which Data.xml lists. Also the auto-exclude list.
    public partial class DataXMLGenerator
    {
        private static readonly Dictionary<string, DalvoniaDataManager.DalvoniaData> categories = new Dictionary<string, DalvoniaDataManager.DalvoniaData>(StringComparer.OrdinalIgnoreCase)
        {
            { "Desktop", DalvoniaDataManager.DalvoniaData.Data_Desktop },
            { "Documents", DalvoniaDataManager.DalvoniaData.Data_Documents },
            { "Mail", DalvoniaDataManager.DalvoniaData.Data_Email },
            { "Photos", DalvoniaDataManager.DalvoniaData.Data_Photos },
            { "Videos", DalvoniaDataManager.DalvoniaData.Data_Videos },
            { "Music", DalvoniaDataManager.DalvoniaData.Data_Music },
            { "Office", DalvoniaDataManager.DalvoniaData.Data_Office },
            { "Bookmarks", DalvoniaDataManager.DalvoniaData.Data_Bookmarks },
            { "Financial", DalvoniaDataManager.DalvoniaData.Data_Financial },
            { "iPhone", DalvoniaDataManager.DalvoniaData.Data_iPhone },
            { "Miscellaneous", DalvoniaDataManager.DalvoniaData.Data_Misc },
            { "Books", DalvoniaDataManager.DalvoniaData.Data_Books }
        };

        private readonly bool _bFromPolicy;
        private readonly List<RuleItem> _rules = new List<RuleItem>();
        private readonly List<SingleRuleItem> _ocrRules = new List<SingleRuleItem>();

        public DataXMLGenerator()
            : this(false)
        {
        }

        // With bFromPolicy the rules come from the policy file (vParsePolicy).
        public DataXMLGenerator(bool bFromPolicy)
        {
            _bFromPolicy = bFromPolicy;
        }

        public void vParsePolicy()
        {
            _rules.Clear();
            _ocrRules.Clear();
            if (!_bFromPolicy)
                return;

            string policyPath = Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath;
            if (string.IsNullOrEmpty(policyPath) || !File.Exists(policyPath))
                return;
            XmlDocument policy = new XmlDocument();
            policy.Load(policyPath);
            XmlNode data = policy.SelectSingleNode("Policy/Data");
            if (data == null)
                return;

            DalvoniaDataManager dataManager = new DalvoniaDataManager(policy);
            foreach (XmlNode node in data.ChildNodes)
            {
                DalvoniaDataManager.DalvoniaData dataType;
                if (node.NodeType == XmlNodeType.Element && categories.TryGetValue(node.Name, out dataType) && node.InnerText.Trim() == "1")
                    AddCategory(dataManager, dataType, false);
            }

            XmlNode coldCategories = policy.SelectSingleNode("Policy/Data/CSSS") ?? policy.SelectSingleNode("Policy/Data/CustomItems/CSSS");
            int coldMask;
            if (coldCategories != null && int.TryParse(coldCategories.InnerText.Trim(), out coldMask))
            {
                foreach (DalvoniaDataManager.DalvoniaData dataType in categories.Values)
                {
                    if ((coldMask & (int)dataType) != 0)
                        AddCategory(dataManager, dataType, true);
                }
            }

            foreach (XmlNode item in data.SelectNodes("CustomItems/item"))
                AddCustomItem(item.InnerText, false, false, false, LanguagesEnum.None);
            foreach (XmlNode item in data.SelectNodes("CustomItems/itemCS"))
                AddCustomItem(item.InnerText, false, true, false, LanguagesEnum.None);
            foreach (XmlNode item in data.SelectNodes("CustomItems/itemOCR"))
            {
                LanguagesEnum language = LanguagesEnum.None;
                XmlAttribute languageAttribute = item.Attributes["language"];
                int languageValue;
                if (languageAttribute != null && int.TryParse(languageAttribute.Value, out languageValue))
                    language = (LanguagesEnum)languageValue;
                AddCustomItem(item.InnerText, false, false, true, language);
            }
            foreach (XmlNode item in data.SelectNodes("CustomExcludeItems/item"))
                AddCustomItem(item.InnerText, true, false, false, LanguagesEnum.None);
        }

        private void AddCategory(DalvoniaDataManager dataManager, DalvoniaDataManager.DalvoniaData dataType, bool bColdStorage)
        {
            foreach (DalvoniaDataManager.ZDataObj dataObject in dataManager.GetDataObject(dataType))
            {
                foreach (DalvoniaDataManager.ZDataObj.ZPath zPath in dataObject.DataPaths)
                {
                    if (string.IsNullOrEmpty(zPath.stPath))
                        continue;
                    RuleItem.RuleType ruleType = zPath.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFolder ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile;
                    SingleRuleItem rule = new SingleRuleItem(zPath.stPath, false, dataType, zPath.IsLibrary, zPath.LibraryID ?? "", ruleType, bColdStorage);
                    rule.bSkipWatch = zPath.bIsSkipWatch;
                    if (dataObject.Mask != null && !string.IsNullOrEmpty(dataObject.Mask.stMask))
                    {
                        foreach (string extension in dataObject.Mask.stMask.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (dataObject.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude)
                                rule.AddIncludeExtension(extension.Trim());
                            else
                                rule.AddExcludedExtension(extension.Trim());
                        }
                    }
                    _rules.Add(rule);
                }
            }
        }

        // A selected path: a folder when it ends with a separator or is a folder on disk.
        private void AddCustomItem(string path, bool bExclude, bool bColdStorage, bool bOCR, LanguagesEnum language)
        {
            if (string.IsNullOrEmpty(path) || path.Trim().Length == 0)
                return;
            foreach (string localPath in GetFilteredPath(path.Trim()))
            {
                bool bFolder = localPath.EndsWith("\\") || localPath.EndsWith("/") || Directory.Exists(localPath);
                string itemPath = bFolder && localPath.Length > 1 ? localPath.TrimEnd('\\', '/') : localPath;
                DalvoniaDataManager.DalvoniaData dataType = bOCR ? DalvoniaDataManager.DalvoniaData.Data_OCR : DalvoniaDataManager.DalvoniaData.Data_FilesFolders;
                SingleRuleItem rule = new SingleRuleItem(itemPath, bExclude, dataType, false, "", bFolder ? RuleItem.RuleType.TypeFolder : RuleItem.RuleType.TypeFile, bColdStorage, bOCR, language);
                _rules.Add(rule);
                if (bOCR)
                    _ocrRules.Add(rule);
            }
        }

        public List<SingleRuleItem> GetOCRRules()
        {
            return _ocrRules;
        }

        // Writes the parsed rules as Data.xml (<Data><Item .../></Data>).
        public void vGenerateDataXML(string sDataXMLPath)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = doc.CreateElement("Data");
            doc.AppendChild(root);
            foreach (RuleItem rule in _rules)
                rule.WriteToXML(ref root);
            Settings.SaveXml(doc, sDataXMLPath);
        }

        // Adds the paths to the auto-exclude list (AutoExclude.xml), once each.
        public void vAddExcludeFile(List<string> lstPaths)
        {
            string autoExcludePath = Settings.GetInstance()._DalvoniaPaths.AutoExcludeXMLPath;
            XmlDocument doc = new XmlDocument();
            if (File.Exists(autoExcludePath))
                doc.Load(autoExcludePath);
            XmlNode root = doc.SelectSingleNode("Data");
            if (root == null)
                root = doc.AppendChild(doc.CreateElement("Data"));

            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode item in root.SelectNodes("Item"))
            {
                if (item.Attributes["path"] != null)
                    existing.Add(item.Attributes["path"].Value);
            }

            foreach (string path in lstPaths)
            {
                if (string.IsNullOrEmpty(path) || !existing.Add(path))
                    continue;
                bool bFolder = Directory.Exists(path);
                XmlElement item = doc.CreateElement("Item");
                item.SetAttribute("path", path);
                item.SetAttribute("type", bFolder ? "1" : "0");
                item.SetAttribute("includeSub", bFolder ? "1" : "0");
                item.SetAttribute("exclude", "1");
                root.AppendChild(item);
            }
            Settings.SaveXml(doc, autoExcludePath);
        }

        // The volume device id of a drive root ("" when the root is no known volume); with bReload
        // the volumes are read again first.
        public static string GetVolumeID(string sDriveRoot, bool bReload)
        {
            if (bReload)
                VolumesPopulator.Instance().LoadVolumes();
            string volumeId;
            if (!string.IsNullOrEmpty(sDriveRoot) && VolumesPopulator.Instance().GetVolumesLetterKey().TryGetValue(sDriveRoot.TrimEnd('\\', '/').ToLower(), out volumeId))
                return volumeId;
            return string.Empty;
        }
    }
}
