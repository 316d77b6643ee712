// Stand-in for Goheer.EXIF.EXIFextractor (a CodeProject EXIF reader): reads the EXIF tags of a
// System.Drawing image and offers them by tag name ("Date Time", "Orientation", "Equip Model",
// "Image Description", "Image Title", "Gps IFD" ...). Text tags keep their closing NUL; number
// tags are given as text, rationals as "numerator/denominator", values of a tag joined by the
// separator. A tag the image lacks gives null.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace Goheer.EXIF
{
    public class EXIFextractor
    {
        private static readonly Dictionary<int, string> tagNames = new Dictionary<int, string>
        {
            { 0x010E, "Image Description" },
            { 0x010F, "Equip Make" },
            { 0x0110, "Equip Model" },
            { 0x0112, "Orientation" },
            { 0x0131, "Software Used" },
            { 0x0132, "Date Time" },
            { 0x013B, "Artist" },
            { 0x0320, "Image Title" },
            { 0x8298, "Copyright" },
            { 0x8769, "Exif IFD" },
            { 0x8825, "Gps IFD" },
            { 0x9003, "Date Time Original" },
            { 0x9004, "Date Time Digitized" }
        };

        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public EXIFextractor(ref Bitmap bitmap, string separator)
        {
            foreach (PropertyItem item in bitmap.PropertyItems)
            {
                string name;
                if (!tagNames.TryGetValue(item.Id, out name))
                    name = "0x" + item.Id.ToString("X4");
                _values[name] = FormatValue(item, separator);
            }
        }

        public object this[string name]
        {
            get
            {
                object value;
                return _values.TryGetValue(name, out value) ? value : null;
            }
        }

        // EXIF types: 1 byte, 2 ASCII, 3 short, 4 long, 5 rational, 7 undefined, 9 slong, 10 srational.
        private static string FormatValue(PropertyItem item, string separator)
        {
            byte[] data = item.Value ?? new byte[0];
            List<string> parts = new List<string>();
            switch (item.Type)
            {
                case 2:
                    return Encoding.ASCII.GetString(data);
                case 3:
                    for (int i = 0; i + 1 < data.Length; i += 2)
                        parts.Add(BitConverter.ToUInt16(data, i).ToString());
                    break;
                case 4:
                    for (int i = 0; i + 3 < data.Length; i += 4)
                        parts.Add(BitConverter.ToUInt32(data, i).ToString());
                    break;
                case 9:
                    for (int i = 0; i + 3 < data.Length; i += 4)
                        parts.Add(BitConverter.ToInt32(data, i).ToString());
                    break;
                case 5:
                    for (int i = 0; i + 7 < data.Length; i += 8)
                        parts.Add(BitConverter.ToUInt32(data, i) + "/" + BitConverter.ToUInt32(data, i + 4));
                    break;
                case 10:
                    for (int i = 0; i + 7 < data.Length; i += 8)
                        parts.Add(BitConverter.ToInt32(data, i) + "/" + BitConverter.ToInt32(data, i + 4));
                    break;
                default:
                    foreach (byte b in data)
                        parts.Add(b.ToString());
                    break;
            }
            return string.Join(separator, parts.ToArray());
        }
    }
}
