/*
 * The window's image table, read by GHelper.GetResourceImage. The product's artwork is not part
 * of the sources, so each image the window names is a blank (transparent) placeholder of the
 * image's size, an Icon for the two window icons; a name with a DPI suffix (_120 ... _192) gives
 * the placeholder scaled to that DPI. A name the window does not use gives null, as a resource
 * table does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Resources;

namespace Dalvonia
{
    public static class DalvoniaImageResource
    {
        private static ResourceManager _resourceManager;

        public static bool GetResInstance(ref ResourceManager res)
        {
            if (_resourceManager == null)
                _resourceManager = new PlaceholderResourceManager();
            res = _resourceManager;
            return true;
        }

        private class PlaceholderResourceManager : ResourceManager
        {
            // Size of each image at 96 DPI.
            private static readonly Dictionary<string, int> Sizes = new Dictionary<string, int>
            {
                { "CLOUD_MAIN", 32 }, { "ICO_RESTORE_MAIN", 32 },
                { "FOLDER_ICON", 16 }, { "FILE_ICON", 16 }, { "DESKTOP_ICO_LIST", 16 }, { "DOCS_ICO_LIST", 16 },
                { "PIC_ICO_LIST", 16 }, { "VID_ICO_LIST", 16 }, { "MUSIC_ICO_LIST", 16 }, { "NET_ICO_LIST", 16 },
                { "COLDSTORAGE_ICO_LIST", 16 },
                { "BTN_REFRESH", 24 }, { "CANCEL_UI_BUTTON", 24 }, { "IMG_BACK", 24 }, { "IMG_BACK_DISABLED", 24 },
                { "IMG_DONE", 24 }, { "IMG_NEXT", 24 }, { "EXPAND_CONTROL", 16 }, { "COLLAPSE_CONTROL", 16 },
                { "FB", 24 }, { "GPLUS", 24 }, { "WARNING", 32 }, { "rLeft", 16 }, { "rRight", 16 },
                { "DASH_LOADER_WHITE", 32 }, { "RESTORE_LOADER", 32 }, { "SIGNIN_MINI_LOADER", 16 },
                { "RESTORE_FILES_ICON", 64 }, { "RESTORE_SQL_ICON", 64 }
            };

            private static readonly Dictionary<string, int> Dpis = new Dictionary<string, int>
            {
                { "_120", 120 }, { "_144", 144 }, { "_168", 168 }, { "_192", 192 }
            };

            public override object GetObject(string name)
            {
                return GetObject(name, null);
            }

            public override object GetObject(string name, CultureInfo culture)
            {
                if (name == null)
                    return null;
                int dpi = 96;
                foreach (KeyValuePair<string, int> suffix in Dpis)
                {
                    if (name.EndsWith(suffix.Key) && Sizes.ContainsKey(name.Substring(0, name.Length - suffix.Key.Length)))
                    {
                        name = name.Substring(0, name.Length - suffix.Key.Length);
                        dpi = suffix.Value;
                        break;
                    }
                }
                int size;
                if (!Sizes.TryGetValue(name, out size))
                    return null;
                size = size * dpi / 96;
                if (name == "CLOUD_MAIN" || name == "ICO_RESTORE_MAIN")
                    return BlankIcon(size);
                Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(Color.Transparent);
                return bitmap;
            }

            public override string GetString(string name)
            {
                return null;
            }

            public override string GetString(string name, CultureInfo culture)
            {
                return null;
            }

            // A one-image .ico file (32-bit BMP, all pixels transparent) read back as an Icon.
            private static Icon BlankIcon(int size)
            {
                int pixels = size * size * 4;
                int mask = ((size + 31) / 32) * 4 * size;
                int imageBytes = 40 + pixels + mask;
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                w.Write((short)0); w.Write((short)1); w.Write((short)1);
                w.Write((byte)(size >= 256 ? 0 : size)); w.Write((byte)(size >= 256 ? 0 : size));
                w.Write((byte)0); w.Write((byte)0); w.Write((short)1); w.Write((short)32);
                w.Write(imageBytes); w.Write(22);
                w.Write(40); w.Write(size); w.Write(size * 2); w.Write((short)1); w.Write((short)32);
                w.Write(0); w.Write(pixels + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                w.Write(new byte[pixels]);
                byte[] andMask = new byte[mask];
                for (int i = 0; i < mask; i++) andMask[i] = 0xFF;
                w.Write(andMask);
                w.Flush();
                ms.Position = 0;
                return new Icon(ms);
            }
        }
    }
}
