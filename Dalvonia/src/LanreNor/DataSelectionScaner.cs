using System;
using Dalvonia.Core.OCR;

namespace LanreNor
{
    // Checks of a file against the data selection of Data.xml.
    public class DataSelectionScaner
    {
        // Tells whether a file belongs to an OCR selection of Data.xml (its nearest selection item
        // is an included item marked ocr="1" whose masks take the file's extension), and in which
        // language (lang).
        public class OCRValidator
        {
            private readonly DataXmlSelection _selection;

            public OCRValidator(string sDataXmlPath)
            {
                _selection = new DataXmlSelection(sDataXmlPath);
            }

            public bool ISOCRFile(string sFilePath, out Languages.LanguagesEnum language, bool bFollowJunctions)
            {
                language = Languages.LanguagesEnum.None;
                DataXmlSelection.Item item = _selection.FindNearest(sFilePath, bFollowJunctions);
                if (item == null || item.bExclude || !item.bOCR || !item.TakesExtension(sFilePath))
                    return false;
                language = item.nLanguage == 0 ? Languages.LanguagesEnum.English : (Languages.LanguagesEnum)item.nLanguage;
                return true;
            }
        }
    }
}
