/*
 * Loads a fixed palette from theme.xml in the application folder once and serves colours by
 * ColorIds. The first GetColor call creates the single instance under a lock. Its constructor
 * reads a colour for every ColorIds value into a dictionary, and later calls only read that
 * dictionary. A colour that is missing or malformed in the file becomes Color.Red instead of an
 * error.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System;
using ZetaLongPaths;

namespace Dalvonia.Theme
{
    public class ThemeLoader
    {
        private static ThemeLoader _instanceThemeLoader = null;
        private static readonly object syncLock = new Object(); 

        private Dictionary<ColorIds, Color> _colors = new Dictionary<ColorIds, Color>();

        private ThemeLoader()
        {
            LoadTheme();
        }

        private static ThemeLoader Instance()
        {
            lock(syncLock)
            {
                // If LoadTheme throws, for example because theme.xml is missing, no instance is
                // stored and the next GetColor tries again.
                return _instanceThemeLoader ?? (_instanceThemeLoader = new ThemeLoader());
            }
        }

        public static Color GetColor(ColorIds id)
        {
            // Loading adds every ColorIds value, so once an instance exists the lookup finds its
            // key.
            return Instance()._colors[id];
        }

        /// <summary>
        /// Loads the colors from theme.xml, one node per color with r, g and b attributes
        /// </summary>
        private void LoadTheme()
        {
            XmlDocument doc = new XmlDocument();
            
            doc.Load(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "theme.xml"));

            foreach (ColorIds id in Enum.GetValues(typeof(ColorIds)))
            {
                string name = id.ToString();
                // A name with no underscore before a letter (FooterFontColor, f47_188_255_0) is one
                // node right under /colors.
                int underscorePos = name.IndexOf('_');
                if (underscorePos < 0 || !char.IsLetter(name, underscorePos + 1))
                    underscorePos = name.Length;
                string group = name.Substring(0,underscorePos);
                string color = name.Substring(Math.Min(underscorePos + 1, name.Length));
                // Only the first underscore splits the name. For example, Header_Background maps
                // to /colors/header/background, and Main_Text_Dark maps to /colors/main/text_dark.
                string xPath = string.Format("/colors/{0}/{1}", group.ToLower(), color.ToLower()).TrimEnd('/');
                _colors.Add(id, buildColor(doc.SelectSingleNode(xPath)));
            }

        }
        /// <summary>
        /// Sets Color Using INT
        /// </summary>
        /// <param name="colorNode">Xml node</param>
        /// <returns></returns> 
        private Color buildColor(XmlNode colorNode)
        {
            // A missing node or fewer than three attributes gives the fallback colour.
            if (colorNode != null && colorNode.Attributes != null && colorNode.Attributes.Count >= 3)
            {
                try
                {
                    int red = Convert.ToInt32(colorNode.Attributes["r"].Value); // reds
                    int green = Convert.ToInt32(colorNode.Attributes["g"].Value);//greens
                    int blue = Convert.ToInt32(colorNode.Attributes["b"].Value);//blues

                    // Components outside 0..255 make FromArgb throw, and non-numeric text or a
                    // missing r, g or b attribute makes the reads above throw; all of these land
                    // in the catch and give red.
                    return Color.FromArgb(red, green, blue);

                }
                catch (Exception)
                {
                    return Color.Red;
                }
            }
            return Color.Red;
        }

    }
}
