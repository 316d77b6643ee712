/*
 * Runs an external converter on a camera RAW file and returns the path of a JPEG preview it left
 * in a cache location, or null when none appeared or anything threw. sGetRAWThumbnailAsJPEG builds
 * the command line from the converter path in the settings and waits for the process to end. It
 * then looks for a .thumb.ppm, which it converts through PixelMap to a .thumb.jpg and deletes, or
 * else for a ready .thumb.jpg. The returned file stays on disk for the caller. InverseImage is a
 * standalone static helper that draws a colour-negated copy of a bitmap.
 */
using GenieLog;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using ZetaLongPaths;
using System.Drawing.Imaging;

namespace Dalvonia.ThumbnailsManager
{
    internal class RAWImagesHandler
    {
        


        /// <summary>
        /// Colour matrix for InverseImage. The -1 diagonal negates red, green and blue, and the
        /// bottom row adds 1 to each, so every channel becomes 1 - c while alpha is kept; a channel
        /// at 0.25 becomes 0.75.
        /// </summary>
        private static readonly ColorMatrix _inverseColorMatrix =
        new ColorMatrix(new float[][]
        {new float[] {-1, 0, 0, 0, 0},
         new float[] {0, -1, 0, 0, 0},
         new float[] {0, 0, -1, 0, 0},
         new float[] {0, 0, 0, 1, 0},
         new float[] {1, 1, 1, 0, 1}
        });



        /// <summary>
        /// this method will user dcraw library to get the thumbnail for the provided input image and saves the generated thumbanil with the sOutputFileName
        /// </summary>
        /// <param name="sInputFileName">full path of the image you want to get the thumbanils for</param>
        /// <param name="sOutputFileName">the name that will be assigned to the thumbnailed image , ex: 
        /// c:\\users\\myuser\\documents\\MyImage will generate thumbanil c:\\users\\myuser\\documents\\MyImage.thumb.ppm and JPG thumbnail</param>
        public string sGetRAWThumbnailAsJPEG(string sInputFileName, string sOutputFileName)
        {
            try
            {
                
                CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ... BEGIN Use DCRAW");
                
                var objSetttings = Settings.GetInstance();


                Process myProcess = null;
                ProcessStartInfo myProcessStartInfo = new ProcessStartInfo(objSetttings._DalvoniaPaths.dcRawExePath);
                // Both paths are wrapped in double quotes so that folders with spaces stay single
                // arguments. The output name is a base path without an extension, and the result
                // files checked below are expected under that base plus a suffix.
                myProcessStartInfo.Arguments = "-u " + '"' + sOutputFileName + '"' + "  -e " + '"' + sInputFileName + '"' + " -T";
                
                
                myProcessStartInfo.UseShellExecute = true;
                myProcessStartInfo.RedirectStandardOutput = false;
                myProcessStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                myProcessStartInfo.CreateNoWindow = true;
                myProcessStartInfo.WorkingDirectory = objSetttings._DalvoniaPaths.RootDirectory;
                
                // Process.Start can return null when no new process is started. In that case the
                // wait and the exit-code log are skipped, but the file checks below still run.
                myProcess = Process.Start(myProcessStartInfo);
                if (myProcess != null)
                {
                    // Blocks the calling thread until the converter finishes, so the output files
                    // checked below are complete. The exit code is only logged and never decides
                    // success.
                    myProcess.WaitForExit();
                    CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ...  DCRAW exited with Exit Code " + myProcess.ExitCode);
                    myProcess.Dispose();
                }

                string sThumb = sOutputFileName + ".thumb.ppm";
                string sThumbJpg = sOutputFileName + ".thumb.jpg";
                // Success is judged only by which file exists. A .thumb.ppm is converted and
                // replaced by a .thumb.jpg, an existing .thumb.jpg is returned as is, and neither
                // gives null. For base path X the result is X.thumb.jpg.
                if (ZetaLongPaths.ZlpIOHelper.FileExists(sThumb))
                {
                    
       
                    PixelMap oPixelMap = new PixelMap(sThumb);
                    CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ... END Use DCRAW");
                    using (var oBitmap = oPixelMap.BitMap)
                    {
                        oBitmap.Save(sThumbJpg);
                    }
                    // The .ppm is removed once the JPEG is written, so only one output stays in
                    // the cache. If saving throws, this delete is skipped and the catch returns
                    // null.
                    ZlpIOHelper.DeleteFile(sThumb);
                }
                else if (ZlpIOHelper.FileExists(sThumbJpg))
                {
                    CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ... END Use DCRAW");
                }
                else
                {sThumbJpg = null;}
                return sThumbJpg;

                
            }
            catch (Exception e)
            {
                // Any failure, such as a missing converter executable or an unreadable .ppm, is
                // logged and turned into null, which the caller treats as no preview.
                CoreStaticMembers.ologger.LogToFile("vGetRWAThumbnailAsJPG ... Exeption Message ::: " + e.Message );
                return null;
                 
            }
        }

        /// <summary>
        /// Returns a new bitmap of the same size with every pixel drawn through the inverting
        /// matrix. The source is left unchanged, and the caller must dispose the result.
        /// </summary>
        public static Bitmap InverseImage(Bitmap source)
        {
            


            var dest = new Bitmap(source.Width, source.Height);
            using (var g = Graphics.FromImage(dest))
            {
                var attributes = new ImageAttributes();
                attributes.SetColorMatrix(_inverseColorMatrix);


                g.DrawImage(source,
                     new Rectangle(0, 0, source.Width, source.Height),
                     0, 0, source.Width, source.Height,
                     GraphicsUnit.Pixel,
                     attributes);
            }
            return dest;
        }


    }
}
