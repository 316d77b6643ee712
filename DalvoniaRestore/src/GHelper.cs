using System;
using System.Text;
using System.Windows.Forms;


using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Drawing;
using System.Globalization;
using Microsoft.Win32;
using System.Security.Cryptography;

using ZetaLongPaths;

using System.Runtime;

namespace Dalvonia
{
    public static class GHelper
    {
        #region private members

        const ulong MB = 1048576;//bytes
        const ulong GB = 1024 * 1024 * 1024; // bytes
        #endregion

        #region Public method
        public enum NugeDirection
        {
            Horizontal,
            Vertical,
            AllOver
        }

        public static bool VerifyExtensionsString(string sMask, ref string sOut)
        {
            string Extensions = sMask;
            if (!IsValidWinName(Extensions))
                return false;
            // easier to handle these characters in selection string before:
            // ";;" and ",," should be replaced with just one of them
            while (Extensions.IndexOf(";;") != -1)
            {
                Extensions = Extensions.Replace(";;", ";");
            }
            while (Extensions.IndexOf(",,") != -1)
            {
                Extensions = Extensions.Replace(",,", ",");
            }
            // also "," should be replaced with ";" first

            Extensions = Extensions.Replace(",", ";");
            // and start and end ";" characters should be removed

            Extensions = Extensions.TrimStart(new char[] { ';' });

            Extensions = Extensions.TrimEnd(new char[] { ';' });
            // but what it there is just a "," charcter or
            // just a ";" character left! so there is no extension
            if (Extensions.Length == 0)
                return false;
            sOut = Extensions;
            return true;
        }

        public static bool IsValidWinName(string str)
        {
            char[] invalidchars = new char[] {'\\', '/', ':', '?', '<', '>', '|'};
            int length = str.IndexOfAny(invalidchars);
            if (length != -1)
            {
                return false;
            }
            return true;
        }

        public static string LimitPath(string sPath, int nMaxAllowedChars)
        {
            if (string.IsNullOrEmpty(sPath))
                return string.Empty;
            if (nMaxAllowedChars > sPath.Length)
                return sPath;
            if (nMaxAllowedChars < 4)//... need 3 chars at least
                return string.Empty;
            //... length - allowed chars - (3) because of ...length
            // string will be more than 4 chars
            string spath1 = sPath.Substring(0, (nMaxAllowedChars - 3) / 2);
            //... String will be ...p2
            string spath2 = string.Empty;
            try
            {
                int nIndex = sPath.Length - (nMaxAllowedChars - 3) / 2 + (nMaxAllowedChars - 3) % 2;
                if (nIndex >= sPath.Length)
                    spath2 = string.Empty;
                else
                    spath2 = sPath.Substring(nIndex, sPath.Length - nIndex);
            }
            catch (Exception)
            {
                spath2 = string.Empty;
            }
            return string.Concat(spath1, "...", spath2);
        }

        public static string GetFont()
        {
            try
            {
                int Major = System.Environment.OSVersion.Version.Major;

                if (Major >= 6) //Windows vista and 7 and 8
                {
                    string font = GHelper.GetResourceString("SEVEN_FONT");
                    Font aFont = new Font(font, 10, FontStyle.Regular, GraphicsUnit.Point);
                    return font;
                }
                string font1 = GHelper.GetResourceString("XP_FONT");
                Font aFont1 = new Font(font1, 10, FontStyle.Regular, GraphicsUnit.Point);
                return font1;
            }
            catch
            {
                return "Arial";
            }
        }
        
        public static Font GetCorrectFont(Graphics graphic, string text,Size maxStringSize ,Font labelFont)
        {
            if(maxStringSize.Width == 0)
                return labelFont;
            SizeF stringSize = graphic.MeasureString(text, labelFont);
            Font reSizedFont = new Font(labelFont.Name, labelFont.Size);

            while (stringSize.Width > maxStringSize.Width)
            {
                float _Ratio = maxStringSize.Width / stringSize.Width;
                int _Size = (int)(reSizedFont.Size * _Ratio );
                
                reSizedFont = new Font(labelFont.Name, _Size);
                stringSize = graphic.MeasureString(text, reSizedFont);
            }

            return reSizedFont;
        }

        public static string SpeedFormat(ulong speed)
        {

            string strSpeed = "";
            speed *= 8;// convert for kb and mb in bits
            if (speed >= MB)
            {

                strSpeed = String.Format("{0:0.##}", (speed / (double)MB)) + " "
                                        + GetResourceString("MEGABIT_PER_SECOND");
            }
           
           else if (speed >= 1024)
            {
                speed = Convert.ToUInt64(speed) / 1024;

                strSpeed = speed.ToString() + " "
                                        + GetResourceString("KILOBIT_PER_SECOND");
            }

            else /* minimum Speed */
            {
                strSpeed = "1 "
                                       + GetResourceString("KILOBIT_PER_SECOND");
            }
            return strSpeed;

        }
        /// <summary>
        /// covert to megas
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static int BytesToMegas(ulong bytes)
        {
            
            return  (int)(bytes / MB);
        }

        /// <summary>
        /// Covert to Bytes
        /// </summary>
        /// <param name="megas"></param>
        /// <returns></returns>
        public static ulong MegasToBytes(int megas)
        {
            return (ulong)megas * MB;
        }

        public static string SizeFormat(ulong FileSize)
        {

            string strSize = "";
            ulong tb = GB * 1000; //TB= 1000 * GB

            if (FileSize == ulong.MaxValue)
                return strSize;


            if (FileSize >= tb)
            {
                double Size = (double)FileSize / tb;
                ulong lastPart = FileSize % tb;
                if (lastPart > 0)
                {
                    FileSize -= lastPart;
                    Size = (double)FileSize / tb;
                    double temp = lastPart / (double)GB;
                    temp /= 1000;
                    Size += temp;

                }
                strSize = String.Format("{0:0.##}", Size) + " "
                                       + GetResourceString("TERA_BYTE");
            }

            else if (FileSize >= GB)
            {
                double Size = FileSize / (double)GB;
                ulong lastPart = FileSize % GB;
                if (lastPart > 0)
                {
                    FileSize -= lastPart;
                    Size = FileSize / (double)GB;
                    double temp = lastPart / (double)MB;
                    temp /= 1000;
                    Size += temp;

                }

                strSize = String.Format("{0:0.##}", Size) + " "
                                       + GetResourceString("GIGA_BYTE");
            }

            else if (FileSize >= MB)
            {
                double Size = FileSize / (double)MB;
                ulong lastPart = FileSize % MB;
                if (lastPart > 0)
                {
                    FileSize -= lastPart;
                    Size = FileSize / (double)MB;
                    double temp = lastPart / 1024.0d;
                    temp /= 1000;
                    Size += temp;

                }
                strSize = String.Format("{0:0.##}", Size) + " "
                                        + GetResourceString("MEGA_BYTE");
            }

            else if (FileSize >= 1024)
            {
                FileSize = Convert.ToUInt64(FileSize) / 1024;

                strSize = FileSize.ToString() + " "
                                        + GetResourceString("KILO_BYTE");
            }
            
            else /* minimum file size */
            {
                strSize = FileSize.ToString() + " "
                                       + GetResourceString("BYTE");
            }
            return strSize;

        }

        public static string GetMaxFileSizeLimitText(ulong sizeInBytes)
        {
            //limit is set to unlimited or default
            if (sizeInBytes <= 0)
                return "-";
            //Size in mb
            double size = sizeInBytes / 1024/1024;

            string unit= "MB";
            if (size > 999)
            {
                unit = "GB";
                size /= 1000;
            }
            return size + unit;
        }

        public static string TimeFormat(int TimeInMins )
        {
            string strTime="";
            
            if (TimeInMins > 60)
            {   
                strTime = (TimeInMins / 60 ).ToString() +" "
                                        + GetResourceString("HOURS");

            }
            else
                strTime = TimeInMins.ToString() + " "
                                        + GetResourceString("MINS");

            return  strTime;
           
        }

        /// <summary>
        /// Checks, by regex, if path is in correct format
        /// </summary>
        /// <param name="path">A string with all required chars in an windows valid path format</param>
        /// <returns>true if path is in correct format</returns>
        public static bool IsValidPath(string path)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex
              (@"^(([a-zA-Z]:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$");
            return regex.IsMatch(path);
        }

        /// <summary>
        /// Gets the parent path of the given path. In the cases that the given path does not have a 'parent' then the given path will be 
        /// returned. For example DriveC or DriveC\ will be returned as is. If the path has parent that exists then parent path will be retuned
        /// </summary>
        /// <param name="stPath"> The path for which parent should be returned</param>
        /// <returns> Parent path if exist otherwise same path <returns>        
        public static string GetParentPath(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            string parentPath = ZlpPathHelper.GetParentPath(stPath).ToString();

            if (string.IsNullOrEmpty(parentPath))
                return stPath;

            return AddBS(parentPath);
        }


        public static string GetFileSystemCasing(string path)
        {
            if (ZlpPathHelper.IsAbsolutePath(path))
            {
                path = path.TrimEnd(Path.DirectorySeparatorChar);
                try
                {
                    string fileName = ZlpPathHelper.GetFileNameFromFilePath(path);
                    if (fileName == "")
                    {
                        return path.ToUpper() + Path.DirectorySeparatorChar;
                    }
                    string dirPath = GetFileSystemCasing(ZlpPathHelper.GetDirectoryPathNameFromFilePath(path));

                    ZlpDirectoryInfo directoryInfo = new ZlpDirectoryInfo(dirPath);
                    var fileInfos = directoryInfo.GetFileSystemInfos(fileName);
                    var fileInfo = fileInfos[0];
                    return fileInfo.FullName;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                    throw new ArgumentException("Invalid path");
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Add back slash to a givin path
        /// </summary>
        /// <param name="stPath"> A path given by the user </param>
        /// <returns> The path ending with a back slash </returns>
        public static string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;
            if (!stPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                stPath += Path.DirectorySeparatorChar;

            return stPath;
        }

        public static DialogResult GMessageBox(string sText, string sCaption = null,
                                                  MessageBoxButtons buttonType = MessageBoxButtons.OK,
                                                  MessageBoxIcon Icon = MessageBoxIcon.None,
                                                  MessageBoxDefaultButton defBut = MessageBoxDefaultButton.Button1)
        {
            if (sCaption == null) //...no given caption fetch from xml cfg file
                sCaption =
                    (string)Settings.GetInstance().GetValue("AppConfig:DataProductName", Settings.SettingsType.FeaturesSetting);

            return global::GMessageBox.MsgBox.Show(sText, sCaption, buttonType, Icon, defBut);
        }

        /// <summary>
        /// This method is used to get string from resource file.
        /// </summary>
        /// <param name="sStringName"></param>
        /// <param name="rebrand"></param>
        /// <returns></returns>
        public static string GetResourceString(string sStringName, bool rebrand = true)
        {
            ResourceManager Res = null;
            string sResult = string.Empty;

            if (!DalvoniaResource.GetResInstance(ref Res))
                throw new Exception("Failed to load resource file");
           try
            {
                sResult = Res.GetString(sStringName);

                if (rebrand && !string.IsNullOrEmpty(sResult))
                {
                    Settings setting = Settings.GetInstance();
                    if (setting._brandingVars.IsBranded)
                    {
                        if (sResult.Contains("Zenmevio"))
                            sResult = sResult.Replace("Zenmevio", setting._brandingVars.CompanyName);
                        if (sResult.Contains("Dalvonia"))
                            sResult = sResult.Replace("Dalvonia", setting._brandingVars.ProductName);
                        if (sResult.Contains(GetResourceString("COLD_STORAGE", false)))
                            sResult = sResult.Replace(GetResourceString("COLD_STORAGE", false), GetResourceString("IDS_CS_BRANDED", false));
                    }
                    if (sResult.Contains("$$ORGPRODNAME$$"))
                        sResult = sResult.Replace("$$ORGPRODNAME$$", "Dalvonia");
                }

                // Result holds the loaded string or empty string if there is no
                // string associated with the name.
            }
            catch (Exception e)
            {
                sResult = string.Empty;
            }

            return sResult;
        }
        /// <summary>
        /// This method is used to get stream.
        /// </summary>
        public static UnmanagedMemoryStream GetResourceStream(string sStringName)
        {
            ResourceManager Res = null;
            if (!DalvoniaResource.GetResInstance(ref Res))
                throw new Exception("Failed to load resource file");

            return Res.GetStream(sStringName);

        }




        /// <summary>
        /// This method is used to get image by object name.
        /// </summary>
        /// <param name="sObjectName"></param>
        /// <returns></returns>
        public static object GetResourceImage(string sObjectName,Form f)
        {
            Settings setting = Settings.GetInstance();
            object objResult = null;
            bool Branded = false;
            if (setting._brandingVars.IsBranded)
            {
                string sIconPath = ZlpPathHelper.Combine(setting.GetBrandImagesPath(), sObjectName);
                if (ZlpIOHelper.FileExists(sIconPath))
                {
                    try
                    {
                        objResult = new System.Drawing.Icon(sIconPath);
                    }
                    catch (Exception e)
                    {
                        objResult = null;
                    }
                    if(objResult == null)
                    try
                    {
                        objResult = Image.FromFile(sIconPath);
                    }
                    catch (Exception e)
                    {
                        objResult = null;
                    }

                    if (objResult != null)
                        Branded = true;
                }
            }

            #region DPI Check
            if (!Branded)
            {
                DpiChecker obj = DpiChecker.Instance(f);

                if (obj.dpiHorizontalResolution > 96 && obj.dpiHorizontalResolution <= 120)
                {
                    sObjectName += "_120";
                }
                else if (obj.dpiHorizontalResolution > 120 && obj.dpiHorizontalResolution <= 144)
                {
                    sObjectName += "_144";
                }
                else if (obj.dpiHorizontalResolution > 144 && obj.dpiHorizontalResolution <= 168)
                {
                    sObjectName += "_168";
                }
                else if (obj.dpiHorizontalResolution > 168 && obj.dpiHorizontalResolution <= 192)
                {
                    sObjectName += "_192";
                }
            }

            #endregion

            if (!Branded)
            {
                ResourceManager Res = null;

                if (!DalvoniaImageResource.GetResInstance(ref Res))
                    throw new Exception("Failed to load resource file");

                objResult = Res.GetObject(sObjectName);
            }
            return objResult;
        }

        /// <summary>
        /// This method is used to get image by object name.
        /// </summary>
        /// <param name="sObjectName"></param>
        /// <returns></returns>
        public static object GetResourceObject(string sObjectName)
        {
            Settings setting = Settings.GetInstance();
            object objResult = null;
            bool Branded = false;
            if (setting._brandingVars.IsBranded)
            {
                string sIconPath = ZlpPathHelper.Combine(setting.GetBrandImagesPath(), sObjectName);
                if (ZlpIOHelper.FileExists(sIconPath))
                {
                    try
                    {
                        objResult = new System.Drawing.Icon(sIconPath);
                    }
                    catch (Exception e)
                    {
                        objResult = null;
                    }
                    if(objResult == null)
                    try
                    {
                        objResult = Image.FromFile(sIconPath);
                    }
                    catch (Exception e)
                    {
                        objResult = null;
                    }

                    if (objResult != null)
                        Branded = true;
                }
            }
            if (!Branded)
            {
                ResourceManager Res = null;

                if (!DalvoniaResource.GetResInstance(ref Res))
                    throw new Exception("Failed to load resource file");

                objResult = Res.GetObject(sObjectName);
            }
            return objResult;
        }

        public static string GetSHA(string text)
        {
            try
            {
                SHA256Managed crypt = new System.Security.Cryptography.SHA256Managed();
                
               return Convert.ToBase64String(crypt.ComputeHash(System.Text.Encoding.ASCII.GetBytes(text)));
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Convert string to base64
        /// </summary>
        /// <param name="text">the string to be converted</param>
        /// <returns>base64 string </returns>
        public static string ToBase64(this string text)
        {
            try
            {
                return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Convert base64 to string
        /// </summary>
        /// <param name="text">base64 string</param>
        /// <returns>string</returns>
        public static string FromBase64(this string text)
        {
            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim()));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Return the total size in byte of all files under the folder specified by directoryPath
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns> total size in bytes, 0 if directory couldn't be accessed </returns>
        /// <remarks>
        /// WARNING: this function can take a long time depending on the size of already backed up file
        /// </remarks>
        public static Int64 GetDirectorySize(string directoryPath, bool includeSub = true)
        {
            Int64 size = 0;

            if (string.IsNullOrEmpty(directoryPath))
                return size;
            try
            {
                if (includeSub)
                {
                    //Loop every folder in directoryPath
                    foreach (ZlpDirectoryInfo zlpDir in ZlpIOHelper.GetDirectories(directoryPath, "*"))

                    {
                        //recursive call for every sub-folder in directoryPath
                        size += GetDirectorySize(zlpDir.FullName, true);
                    }
                }
                //Loop every file/folder in directoryPath
                foreach (ZlpFileInfo zlpFile in ZlpIOHelper.GetFiles(directoryPath, "*.*"))
                {
                    ZlpFileInfo fi = new ZlpFileInfo(zlpFile);
                    size += fi.Length;
                }
            }
            catch (Exception ex)
            {
            }
            return size;
        }

        /// <summary>
        /// Checks if UAC is enabled in the local machine
        /// </summary>
        /// <returns></returns>
        public static bool IsUACElevated()
        {
            try
            {
                string uac = Policy.ReadRegistery(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA");
                if (uac != null)
                {
                    if (uac == "0")
                        return false;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void FormNudge(Form form, NugeDirection direction = NugeDirection.AllOver)
        {
            if (form == null)
                return;

            const int NUDGECOUNT = 500;
            const int NUDGEPIXEL = 1;

            int X = form.Left;
            int Y = form.Top;

            Random rnd = new Random();

            for (int i = 0; i <= NUDGECOUNT; i++)
            {
                if (direction == NugeDirection.AllOver || direction == NugeDirection.Horizontal)
                    form.Left = rnd.Next(X + NUDGEPIXEL, X + 15);

                if (direction == NugeDirection.AllOver || direction == NugeDirection.Vertical)
                    form.Top = rnd.Next(Y + NUDGEPIXEL, Y + 15);
            }
            form.Left = X;
            form.Top = Y;
        }
        #endregion public method

        public class EmailValidator
        {

            //validate a name (Domain Name, Folder Name)
            public bool IsValidName(string strIn)
            {
                
                if (string.IsNullOrEmpty(strIn))
                {
                    return false;
                }
                invalid = false;

                
                try
                {
                    return !System.Text.RegularExpressions.Regex.IsMatch(strIn, @"[{}|\"":!@#%&\\?<>*/$()+]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }

            }

             //validate email
            public bool IsValidEmail(string strIn)
            {
                invalid = false;
                if (string.IsNullOrEmpty(strIn))
                    return false;

                // Use IdnMapping class to convert Unicode domain names.
                try
                {
                    strIn = System.Text.RegularExpressions.Regex.Replace(strIn, @"(@)(.+)$", this.DomainMapper,
                                                                         System.Text.RegularExpressions.RegexOptions.None);
                }
                catch (Exception)
                {
                    return false;
                }

        
                if (invalid)
                    return false;

                // Return true if strIn is in valid e-mail format.
                try
                {
                    return System.Text.RegularExpressions.Regex.IsMatch(strIn,
                          @"^(?(\"")(\""[^\""]+?\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)@))" +
                          @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$",
                          System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }

                catch (Exception)
                {
                    return false;
                }
            }
            #region privates

            private string DomainMapper(System.Text.RegularExpressions.Match match)
            {
                IdnMapping idn = new IdnMapping();
            
                // IdnMapping class with default property values.

                string domainName = match.Groups[2].Value;

                try
                {
                    domainName = idn.GetAscii(domainName);
                }
                catch (ArgumentException)
                {
                    invalid = true;
                }
                return match.Groups[1].Value + domainName;
            }
            #endregion

            #region Privates

            private bool invalid;
            #endregion 
        }

    }



}
