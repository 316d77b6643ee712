using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace DalvoniaManager
{
    // Writes a thumbnail of an image as a JPEG: turned upright by its EXIF orientation, scaled to fit
    // nWidth x nHeight with its proportions kept (never enlarged), at the given JPEG quality.
    public class ThumbnailsGenerator
    {
        public void vGenerateThumbnail(string sSourceImagePath, string sDestinationPath, int nHeight, int nWidth, int nQuality, object oOrientation)
        {
            using (Bitmap source = new Bitmap(sSourceImagePath))
            {
                RotateFlipType rotation = GetRotation(oOrientation);
                if (rotation != RotateFlipType.RotateNoneFlipNone)
                    source.RotateFlip(rotation);

                double scale = Math.Min(1.0, Math.Min((double)nWidth / source.Width, (double)nHeight / source.Height));
                int width = Math.Max(1, (int)Math.Round(source.Width * scale));
                int height = Math.Max(1, (int)Math.Round(source.Height * scale));

                using (Bitmap thumbnail = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                {
                    using (Graphics graphics = Graphics.FromImage(thumbnail))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.Clear(Color.White);
                        graphics.DrawImage(source, 0, 0, width, height);
                    }

                    ImageCodecInfo jpegCodec = null;
                    foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
                    {
                        if (codec.FormatID == ImageFormat.Jpeg.Guid)
                            jpegCodec = codec;
                    }
                    using (EncoderParameters parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(Encoder.Quality, nQuality);
                        thumbnail.Save(sDestinationPath, jpegCodec, parameters);
                    }
                }
            }
        }

        // EXIF orientation 1-8 as the turn that makes the image upright.
        private static RotateFlipType GetRotation(object oOrientation)
        {
            int orientation;
            if (oOrientation == null || !int.TryParse(oOrientation.ToString().Trim('\0', ' '), out orientation))
                return RotateFlipType.RotateNoneFlipNone;
            switch (orientation)
            {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.Rotate180FlipX;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }
    }
}
