using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Dalvonia.ThumbnailsManager
{
    // A portable pixmap (PPM, binary P6 or text P3, as dcraw writes its thumbnails) read into a bitmap.
    internal class PixelMap
    {
        private readonly Bitmap _bitmap;

        public PixelMap(string sPpmPath)
        {
            using (FileStream stream = new FileStream(sPpmPath, FileMode.Open, FileAccess.Read))
            {
                string magic = ReadToken(stream);
                if (magic != "P6" && magic != "P3")
                    throw new InvalidDataException("Not a PPM file: " + sPpmPath);
                int width = int.Parse(ReadToken(stream));
                int height = int.Parse(ReadToken(stream));
                int maxValue = int.Parse(ReadToken(stream));
                int sampleBytes = maxValue > 255 ? 2 : 1;

                _bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                BitmapData data = _bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    byte[] row = new byte[data.Stride];
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int r = ReadSample(stream, magic, sampleBytes, maxValue);
                            int g = ReadSample(stream, magic, sampleBytes, maxValue);
                            int b = ReadSample(stream, magic, sampleBytes, maxValue);
                            row[x * 3] = (byte)b;
                            row[x * 3 + 1] = (byte)g;
                            row[x * 3 + 2] = (byte)r;
                        }
                        Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
                    }
                }
                finally
                {
                    _bitmap.UnlockBits(data);
                }
            }
        }

        public Bitmap BitMap
        {
            get { return _bitmap; }
        }

        // A sample scaled to 0..255.
        private static int ReadSample(Stream stream, string magic, int sampleBytes, int maxValue)
        {
            int value;
            if (magic == "P3")
            {
                value = int.Parse(ReadToken(stream));
            }
            else
            {
                value = ReadByte(stream);
                if (sampleBytes == 2)
                    value = (value << 8) | ReadByte(stream);
            }
            return maxValue == 255 ? value : value * 255 / maxValue;
        }

        private static int ReadByte(Stream stream)
        {
            int b = stream.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return b;
        }

        // The next whitespace-separated header token; '#' starts a comment to the end of the line.
        // For P6 the single whitespace after the last header token is consumed with it.
        private static string ReadToken(Stream stream)
        {
            System.Text.StringBuilder token = new System.Text.StringBuilder();
            int c;
            while ((c = ReadByte(stream)) == '#' || char.IsWhiteSpace((char)c))
            {
                if (c == '#')
                    while ((c = ReadByte(stream)) != '\n') { }
            }
            token.Append((char)c);
            while ((c = stream.ReadByte()) >= 0 && !char.IsWhiteSpace((char)c))
                token.Append((char)c);
            return token.ToString();
        }
    }
}
