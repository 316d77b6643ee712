using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LanreNor
{
    // Counts the pages that OCR will read in a file: the pages of a PDF, the frames of an image.
    public class PageCounter
    {
        private static readonly PageCounter instance = new PageCounter();

        public static PageCounter GetInstance()
        {
            return instance;
        }

        public int GetPageCount(string path)
        {
            try
            {
                if (Path.GetExtension(path).ToLowerInvariant() == ".pdf")
                    return Regex.Matches(Encoding.ASCII.GetString(File.ReadAllBytes(path)), @"/Type\s*/Page\b").Count;
                using (Image image = Image.FromFile(path))
                    return image.GetFrameCount(FrameDimension.Page);
            }
            catch
            {
                return 1;
            }
        }
    }
}
