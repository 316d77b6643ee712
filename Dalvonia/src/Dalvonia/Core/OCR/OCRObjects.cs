/*
 * Holds one OCR request: a path, the language to read it in, and whether the path is a folder.
 */
namespace Dalvonia.Core.OCR
{
    public class OCRObjects
    {
        public string Path { get; set; }
        public Languages.LanguagesEnum Language { get; set; }
        public bool IsFolder { get; set; }
    }
}
