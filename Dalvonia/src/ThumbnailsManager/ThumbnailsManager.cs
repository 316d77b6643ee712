/*
 * Produces a small and a large thumbnail for one image, MD5-hashes each one and writes an XML
 * upload descriptor beside it. vGenerateThumbs picks the route by file extension: ordinary images
 * go straight to vGenerateBitMapThumb, while RAW files first have a JPEG preview extracted,
 * thumbnailed and then deleted. vGenerateBitMapThumb loads the image once, stores its EXIF data in
 * a shared field for orientation, chooses the sizes and calls sGenerateImageThumbnail for the
 * small thumbnail and then the large one. Each of those calls writes, hashes and describes its
 * thumbnail. The hashes end up in the two public fields.
 */
using GenieLog;
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using Dalvonia.CommonTypes;
using System.Drawing;
using LanreNor;
using ZetaLongPaths;
using System.Linq;

namespace Dalvonia.ThumbnailsManager
{
    public class ThumbnailsManager
    {
        private string _sOriginalImagePath;
        /// <summary>
        /// Path of the extracted RAW preview JPEG. It is set only on the RAW route and is read by
        /// vGenerateThumbnailGSXML to load EXIF data, so it is usable only while that file still
        /// exists.
        /// </summary>
        private string sRAWThumbPath;
        private HashGenerator oHashGenerator;
        private DalvoniaManager.ThumbnailsGenerator oThumbsGenerator;
        private RAWImagesHandler oRAWHandler;
        private System.Drawing.Bitmap myBitmap;
        /// <summary>
        /// EXIF data of the bitmap loaded by vGenerateBitMapThumb. Its Orientation entry is passed
        /// to every thumbnail call, and the field stays null if extraction has never succeeded.
        /// </summary>
        public Goheer.EXIF.EXIFextractor oExifExtractor;

        /// <summary>
        /// MD5 text of the large thumbnail. It is null until generation reaches it, and empty when
        /// writing or hashing that thumbnail failed.
        /// </summary>
        public string sLargeThumbHash;
        /// <summary>
        /// MD5 text of the small thumbnail, with the same null and empty cases as the large one.
        /// </summary>
        public string sSmallThumbHash;
        #region constructors

        /// <summary>
        /// Length cap for EXIF text in the descriptor. A value over this is cut to its first 1023
        /// characters, so a value of 1024 characters is kept whole while one of 1025 becomes 1023.
        /// </summary>
        const int exifFieldLimit = 1024;

        /// <summary>
        /// Only stores the path and creates the helpers. Nothing is read or generated until
        /// vGenerateThumbs or vGenerateBitMapThumb is called.
        /// </summary>
        public ThumbnailsManager(string sOriginalImagePath)
        {
            _sOriginalImagePath = sOriginalImagePath;
            oRAWHandler = new RAWImagesHandler();
            oThumbsGenerator = new DalvoniaManager.ThumbnailsGenerator();
        }

        #endregion

        #region exposed methods
        public void vGenerateThumbs()
        {
            // The extension is lowercased before it is compared with the configured RAW list, so
            // a.ABC is tested as .abc. Any extension not in the list takes the ordinary bitmap
            // route.
            if (!Settings.GetInstance().lstRWAImagesExtensions.Contains(ZlpPathHelper.GetExtension(_sOriginalImagePath).ToLower()) )
            // if the file is not one of the RAW images generate thumbnails directly
            {
                vGenerateBitMapThumb(_sOriginalImagePath);
            }
            else
            {
                // With RAW processing disabled nothing is generated, so both hash fields stay
                // null.
                if (Settings.GetInstance()._Configurations.EnableRAWProcessing)
                {
                    vGenerateRAWThmb();
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("RAW Images will not be processed because it is disabled by settings ");

                }
            }
        }

        private void vGenerateRAWThmb()
        {
            /// call the dcraw library and get the thumbnail of the image in a jpg format

            var targetPath = Settings.GetInstance()._DalvoniaPaths.RAWImagesCach + ZlpPathHelper.GetFileNameWithoutExtension(_sOriginalImagePath);

            // The cache folder and the base name are joined by plain concatenation, so
            // RAWImagesCach must end with a path separator. For example, a folder D\ and an
            // original a.ABC give the base D\a and the expected result D\a.thumb.jpg.
            string sRAWThumbJpg = oRAWHandler.sGetRAWThumbnailAsJPEG(_sOriginalImagePath, targetPath
               );

            // A null result means no preview was produced; then nothing is generated and the hash
            // fields stay null.
            if (sRAWThumbJpg != null)
            {
                // Must be set before vGenerateBitMapThumb runs, because the small-thumbnail
                // descriptor reloads this file to read EXIF data.
                sRAWThumbPath = sRAWThumbJpg;
                vGenerateBitMapThumb(sRAWThumbJpg);
                try
                {
                    // Deleted only after both thumbnails and their descriptors are written, since
                    // those steps still read this file. A failed delete is only logged and leaves
                    // the preview in the cache.
                    ZlpIOHelper.DeleteFile(sRAWThumbJpg);
                }
                catch (Exception ex1)
                {
                    CoreStaticMembers.ologger.LogToFile("Error on Deleting RAW  thumbs for the file ::: " + sRAWThumbJpg + "Ex Message : " + ex1.Message
                        , GenieLog.LogActionStatus.Failure
                        , GenieLog.LogActionType.Error
                        );
                }
            }
        }

        /// <summary>
        /// Loads the image, reads its EXIF data, chooses the sizes and produces both thumbnails.
        /// Any failure is logged and swallowed so the caller can go on with the original file, and
        /// the bitmap is always disposed in finally.
        /// </summary>
        public void vGenerateBitMapThumb(string sOriganlFilePath)
        {
            try
            {

                
                // An image that GDI+ cannot decode throws here into the outer catch, and no
                // thumbnail is made.
                myBitmap = new Bitmap(sOriganlFilePath);

                

                try
                {
                    // Built over the loaded bitmap with a newline as separator. A failure is
                    // ignored, so thumbnails are still made, without orientation data.
                    oExifExtractor = new Goheer.EXIF.EXIFextractor(ref myBitmap, "\n"); //this gets the EXIF data in this image 
                    
                }
                catch { }

                // Sizes are chosen by width. Above 120 and below 600 gives a 90x90 small thumb and
                // a large one at the original height and width; 600 or wider gives 90x90 and
                // 640x640; 120 or narrower uses the original size for both. For example, width 800
                // takes 90x90 and 640x640, and width 100 uses its own size twice.
                if (myBitmap.Width > 120)
                {
                    if (myBitmap.Width < 600)
                    {
                        // this is Small thumb
                        sSmallThumbHash = sGenerateImageThumbnail(sOriganlFilePath, 90, 90, ".Sgsthumb");
                        // this is large thumb
                        sLargeThumbHash = sGenerateImageThumbnail(sOriganlFilePath, myBitmap.Height, myBitmap.Width, ".Lgsthumb");

                    }
                    else
                    {
                        // this is Small thumb
                        sSmallThumbHash = sGenerateImageThumbnail(sOriganlFilePath, 90, 90, ".Sgsthumb");
                        // this is large thumb
                        sLargeThumbHash = sGenerateImageThumbnail(sOriganlFilePath, 640, 640, ".Lgsthumb");
                    }
                }
                else
                {
                    // this is Small thumb
                    sSmallThumbHash = sGenerateImageThumbnail(sOriganlFilePath, myBitmap.Height, myBitmap.Width, ".Sgsthumb");
                    // this is large thumb
                    sLargeThumbHash = sGenerateImageThumbnail(sOriganlFilePath, myBitmap.Height, myBitmap.Width, ".Lgsthumb");
                }


            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("Error on generating  thumbs for the file :::  " + sOriganlFilePath + "Exception Message " + Ex.Message + ".. skipping and continue upload the original file"
                    , GenieLog.LogActionStatus.Failure
                    , GenieLog.LogActionType.Error
                    );

            }
            finally
            {
                // Disposing releases the lock that a Bitmap opened from a file keeps on it, which
                // lets vGenerateRAWThmb delete the preview afterwards.
                if (myBitmap != null)
                {
                    myBitmap.Dispose();
                }
            }
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Writes one thumbnail, hashes it, writes its descriptor and returns the hash. It returns
        /// an empty string if writing or opening the thumbnail throws, and then no descriptor is
        /// made. The suffix decides both the file name and the small or large flag.
        /// </summary>
        private string sGenerateImageThumbnail(string sLocalImagePath, int nHight, int nWidth, string sThumbExtension)
        {
            string sHashEx = string.Empty;
            try
            {
                // The name comes from a hash of the original path plus the original extension and
                // the suffix, not from sLocalImagePath, so a RAW file's thumbnails are named after
                // the RAW file rather than its temporary preview. For example, a.ABC gives
                // <hash>.ABC.Sgsthumb.
                string sTempOutputFile = ZlpPathHelper.Combine(CoreStaticMembers.oSettings.ThumbnailsCacheFolder,
                                      Platform.ComputeHashEx(_sOriginalImagePath) + (ZlpPathHelper.GetExtension(_sOriginalImagePath))
                                      + sThumbExtension);
                // The small and large calls differ only in the fifth argument, 40 for the small
                // suffix and 60 otherwise. Both pass the EXIF Orientation, or null when no EXIF
                // data was read.
                if(sThumbExtension == ".Sgsthumb")
                { 

                oThumbsGenerator.vGenerateThumbnail(sLocalImagePath, sTempOutputFile, nHight, nWidth, 40,
                oExifExtractor == null ? null : oExifExtractor["Orientation"]);
                }
                else
                {
                    oThumbsGenerator.vGenerateThumbnail(sLocalImagePath, sTempOutputFile, nHight, nWidth, 60,
                oExifExtractor == null ? null : oExifExtractor["Orientation"]);
                }

                // Closed in finally so the thumbnail is not held open during the descriptor step,
                // which reads its length.
                FileStream fsImageFile = new FileStream(sTempOutputFile, FileMode.Open);
                try
                {

                    try
                    {
                        // A new MD5 hasher is made for each thumbnail. If hashing throws, the
                        // error is logged, sHashEx stays empty and the descriptor is still written
                        // with an empty FileHash.
                        oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                        oHashGenerator.byteArrComputeHash(fsImageFile);
                        sHashEx = oHashGenerator.ToString();
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile("sGenerateImageThumbnail --- Exception while tryingto generate hash for the image :  " + sTempOutputFile
                            , GenieLog.LogActionStatus.Failure
                            , GenieLog.LogActionType.Error
                            );
                    }
                }
                finally { fsImageFile.Close(); }

                // The descriptor's source is the thumbnail and its destination is the original
                // image path. The small flag is derived from an exact comparison of the suffix.
                vGenerateThumbnailGSXML(sTempOutputFile, _sOriginalImagePath,sHashEx, sThumbExtension == ".Sgsthumb");


                return sHashEx;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("sGenerateImageThumbnail --- Exception while generating thumbnail for the image :  " + sLocalImagePath + " Ex Message : " + ex.Message
                    , GenieLog.LogActionStatus.Failure
                    , GenieLog.LogActionType.Error
                    );
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds the upload descriptor for one thumbnail and saves it as the thumbnail path plus
        /// .gsxml. Elements are appended in a fixed order under OnlineApi/GSXml, and ExifData is
        /// added only for small thumbnails. Any failure before saving is logged and no descriptor
        /// is written.
        /// </summary>
        private void vGenerateThumbnailGSXML(string sSource, string sDestination, string sFileHash, bool bSmallThumb)
        {

           CoreStaticMembers.ologger.LogToFile(
                             "BEGIN oGenerateThumbnailGSXML FUNCITON");
           
            try
            {
                // The destination is stored as a slash-separated path with colons removed; for
                // example, a physical path C:\Pics\a.jpg becomes C/Pics/a.jpg.
                string sRealtivePath = LanreNor.PathHelper.GetWindowsPhysicalPath(sDestination).Replace('\\', '/')

                       .Replace(":", string.Empty);
                
               
                //<?xml version="1.0" encoding="utf-8" ?>
                XmlDocument oXmlDocGS = new XmlDocument();
                
                XmlNode aXmlDeclaElement = oXmlDocGS.CreateXmlDeclaration("1.0", "utf-8", null);
                oXmlDocGS.AppendChild(aXmlDeclaElement);

                //<OnlineApi>
                XmlElement aOnlineApiElement = oXmlDocGS.CreateElement("OnlineApi");
                oXmlDocGS.AppendChild(aOnlineApiElement);

                //<GSXml>
                XmlElement oGSXmlDocNodeGSXml = oXmlDocGS.CreateElement("GSXml");
                aOnlineApiElement.AppendChild(oGSXmlDocNodeGSXml);

               
            
                //<SourcePath>
                XmlElement sourceXmlElement = null;
                sourceXmlElement = oXmlDocGS.CreateElement("SourcePath");
                sourceXmlElement.InnerText = sSource;
                oGSXmlDocNodeGSXml.AppendChild(sourceXmlElement);

                //<DestinationPath>
                XmlElement destinationXmlElement = oXmlDocGS.CreateElement("DestinationPath");
                destinationXmlElement.InnerText = sRealtivePath;
                oGSXmlDocNodeGSXml.AppendChild(destinationXmlElement);


                //<IsSystemFile>
                XmlElement isSystemFileXmlElement = oXmlDocGS.CreateElement("IsSystemFile");
                isSystemFileXmlElement.InnerText = "False";
                oGSXmlDocNodeGSXml.AppendChild(isSystemFileXmlElement);


                //<IsThumbNail>
                XmlElement isThumbnailXmlElement = oXmlDocGS.CreateElement("IsThumbnail");
                isThumbnailXmlElement.InnerText = "True";
                oGSXmlDocNodeGSXml.AppendChild(isThumbnailXmlElement);

                //<UploadSize>
                XmlElement uploadSizeXmlElement2 = oXmlDocGS.CreateElement("UploadSize");
                // The thumbnail is not compressed, so the upload, uncompressed and compressed
                // sizes all carry the same byte length of the thumbnail file, matching the
                // IsCompressed flag below.
                uploadSizeXmlElement2.InnerText = new ZlpFileInfo(sSource).Length.ToString();
                oGSXmlDocNodeGSXml.AppendChild(uploadSizeXmlElement2);

                //<UncompressedSize>
                XmlElement uncompressedSizeXmlElement = oXmlDocGS.CreateElement("UncompressedSize");
                uncompressedSizeXmlElement.InnerText = new ZlpFileInfo(sSource).Length.ToString();
                oGSXmlDocNodeGSXml.AppendChild(uncompressedSizeXmlElement);

                //<CompressedSize>
                XmlElement compressedSizeXmlElement = oXmlDocGS.CreateElement("CompressedSize");
                compressedSizeXmlElement.InnerText = new ZlpFileInfo(sSource).Length.ToString();
                oGSXmlDocNodeGSXml.AppendChild(compressedSizeXmlElement);

                //<Flags>
                XmlElement flagsXmlElement = oXmlDocGS.CreateElement("Flags");
                // The flags mark the file as neither compressed, encrypted nor hybrid, and as
                // exactly one of small or large thumbnail. The element holds the numeric value of
                // the combined flags.
                Dalvonia.BackupManager.FileFlags fileFlags = new Dalvonia.BackupManager.FileFlags();
                fileFlags.IsCompressed = fileFlags.IsEncrypted = false;
                fileFlags.IsHybrid = false;
                fileFlags.IsSmallThumb = bSmallThumb;
                fileFlags.IsLargeThumb = !bSmallThumb;
                flagsXmlElement.InnerText = fileFlags.Flags.ToString();
                oGSXmlDocNodeGSXml.AppendChild(flagsXmlElement);

                
                CoreStaticMembers.ologger.LogToFile(string.Format("Flags for file: {0} = {1}", sSource, flagsXmlElement.InnerText));

                //<FileHash>
                XmlElement fileHashXmlElement = oXmlDocGS.CreateElement("FileHash");
                fileHashXmlElement.InnerText = sFileHash;
                oGSXmlDocNodeGSXml.AppendChild(fileHashXmlElement);
                System.Drawing.Bitmap oBitMap = null;

                // EXIF metadata goes only into the small thumbnail's descriptor, so it appears
                // once per image.
                if (bSmallThumb)
                {
                    try
                    {
                        // Metadata is read from the original image, or for RAW files from the
                        // extracted preview. This needs sRAWThumbPath to still exist, which holds
                        // because vGenerateRAWThmb deletes the preview only after this step.
                        if (!Settings.GetInstance().lstRWAImagesExtensions.Contains(ZlpPathHelper.GetExtension(_sOriginalImagePath).ToLower()))
                        {
                            oBitMap = new System.Drawing.Bitmap(_sOriginalImagePath);
                        }
                        else
                        {
                            oBitMap = new System.Drawing.Bitmap(sRAWThumbPath);
                        }
                        Goheer.EXIF.EXIFextractor oEXIFextractor = new Goheer.EXIF.EXIFextractor(ref oBitMap, "\n"); //this gets the EXIF data in this image file

                        //<ExifData>
                        XmlElement exifDataElement = oXmlDocGS.CreateElement("ExifData");

                        //<DateTaken>
                        XmlElement dateTakenElement = oXmlDocGS.CreateElement("DateTaken");
                        if (oEXIFextractor["Date Time"] != null)
                        {
                            try
                            {
                                // EXIF date text of the form YYYY:MM:DD hh:mm:ss is rebuilt as
                                // YYYY-MM-DD hh:mm:ss: the colons in the first ten characters are
                                // swapped and everything from the first space is kept. The result
                                // is then parsed and stored as a Windows file-time number. A value
                                // without a space makes Substring throw.
                                var mainDate = oEXIFextractor["Date Time"].ToString().Trim();
                                var dateTime = mainDate.Substring(mainDate.IndexOf(" "), mainDate.Length - mainDate.IndexOf(" "));
                                mainDate = mainDate.Substring(0, 10).Replace(":", "-") + dateTime;
                                var newDate = DateTime.Parse(mainDate);
                                dateTakenElement.InnerText = (newDate).ToFileTime().ToString();


                            }
                            catch (Exception ex)
                            {
                                // On a parse failure, as on a missing date below, the element
                                // holds the current time as a file-time number.
                                dateTakenElement.InnerText = DateTime.UtcNow.ToFileTime().ToString();
                            }
                        }
                        else
                        {
                            dateTakenElement.InnerText = DateTime.UtcNow.ToFileTime().ToString();
                        }
                        exifDataElement.AppendChild(dateTakenElement);

                        //<GPSData>
                        XmlElement gpsDataElement = oXmlDocGS.CreateElement("GPSData");
                        // A null entry becomes empty. Trim(new char[1]) strips NUL characters from
                        // both ends, and newlines, the separator given to the extractor, are
                        // removed. Values over exifFieldLimit are cut to 1023 characters. Camera,
                        // description and title get the same treatment.
                        var rawValue = oEXIFextractor["Gps IFD"] == null ? string.Empty : oEXIFextractor["Gps IFD"].ToString().Trim(new char[1]).Replace("\n", "");
                        gpsDataElement.InnerText = rawValue.Length > exifFieldLimit ? rawValue.Substring(0, 1023) : rawValue;
                        exifDataElement.AppendChild(gpsDataElement);

                        //<CameraType>
                        XmlElement cameraTypeElement = oXmlDocGS.CreateElement("CameraType");
                        var rawValue2 = oEXIFextractor["Equip Model"] == null ? string.Empty : oEXIFextractor["Equip Model"].ToString().Trim(new char[1]).Replace("\n", "");
                        cameraTypeElement.InnerText = rawValue2.Length > exifFieldLimit ? rawValue2.Substring(0, 1023) : rawValue2;

                        exifDataElement.AppendChild(cameraTypeElement);

                        //<ImageDescription>
                        XmlElement imageDescriptionElement = oXmlDocGS.CreateElement("ImageDescription");
                        var rawValue3 = oEXIFextractor["Image Description"] == null ? string.Empty : oEXIFextractor["Image Description"].ToString().Trim(new char[1]).Replace("\n", "");
                        imageDescriptionElement.InnerText = rawValue3.Length > exifFieldLimit ? rawValue3.Substring(0, 1023) : rawValue3;

                        exifDataElement.AppendChild(imageDescriptionElement);

                        //<ImageTitle>
                        XmlElement imageTitleElement = oXmlDocGS.CreateElement("ImageTitle");
                        var rawValue4 = oEXIFextractor["Image Title"] == null ? string.Empty : oEXIFextractor["Image Title"].ToString().Trim(new char[1]).Replace("\n", "");

                        imageTitleElement.InnerText = rawValue4.Length > exifFieldLimit ? rawValue4.Substring(0, 1023) : rawValue4;

                        exifDataElement.AppendChild(imageTitleElement);

                        //<Orientation>
                        XmlElement orientationElement = oXmlDocGS.CreateElement("Orientation");
                        // Orientation gets the same NUL trim and length cap but keeps any
                        // newlines.
                        var rawValue5 = oEXIFextractor["Orientation"] == null ? string.Empty : oEXIFextractor["Orientation"].ToString().Trim(new char[1]);
                        orientationElement.InnerText = rawValue5.Length > exifFieldLimit ? rawValue5.Substring(0, 1023) : rawValue5;
                        exifDataElement.AppendChild(orientationElement);
                        
                        // ExifData is attached only after every field has succeeded. An exception
                        // above leaves the descriptor without it, but the descriptor is still
                        // saved.
                        oGSXmlDocNodeGSXml.AppendChild(exifDataElement);

                    }
                    catch (Exception exe)
                    {
                        CoreStaticMembers.ologger.LogToFile("EXCEPTION ON oGenerateThumbnailGSXML FUNCITON --- failed to gget exif data for image : " + sDestination + "  Ex Message : " + exe.Message
                           , GenieLog.LogActionStatus.Failure
                           , GenieLog.LogActionType.Error
                           );
                    }
                    finally
                    {
                        // The bitmap opened for EXIF data is disposed whether or not extraction
                        // succeeded, releasing the image file.
                        if (oBitMap != null)
                        {
                            oBitMap.Dispose();
                        }

                    }
                }

                //<CallbackPath>
                XmlElement callbackPathElement = oXmlDocGS.CreateElement("CallbackPath");
                // The callback path is the thumbnail path with _CallbackPath appended.
                callbackPathElement.InnerText = sSource + "_CallbackPath";
                oGSXmlDocNodeGSXml.AppendChild(callbackPathElement);

                

                // Saved beside the thumbnail, for example as <hash>.ABC.Sgsthumb.gsxml.
                Settings.SaveXml(oXmlDocGS, sSource + ".gsxml");
                
                CoreStaticMembers.ologger.LogToFile(
                               "END oGenerateThumbnailGSXML FUNCITON");

            }
            catch (Exception Exc)
            {
                CoreStaticMembers.ologger.LogToFile("EXCEPTION ON oGenerateThumbnailGSXML FUNCITON ex message ::: " + Exc.Message
                    , GenieLog.LogActionStatus.Failure
                    , GenieLog.LogActionType.Error
                    );

            }
        }
    }
       #endregion
}
