/*
 * Keeps three parts of the settings up to date: error timestamps saved to XML, working folders
 * placed under the configured cache folder, and branding values read from a brand options XML
 * file. SaveDalvoniaErrors turns each timestamp in _DalvoniaErrors into a child of one
 * DalvoniaErrors root and passes the document to SaveXml at the error-management path. UpdatePaths
 * rebuilds the _DalvoniaPaths entries from _Configurations.CacheFolder, and the two delta-block
 * folders nest inside folders assigned earlier in the same call. LoadBrandingVars fills
 * _brandingVars and the executable and folder name fields from Brand/Vars and Brand/Config nodes.
 * Most of those reads have their own try, so one bad value falls back to a default without
 * stopping the others.
 */
using System;
using System.Xml;
using ZetaLongPaths;

namespace Dalvonia
{
    public sealed partial class Settings
    {
        /// <summary>
        /// Builds the whole document in memory and writes it once at the end. Each timestamp is
        /// stored as a Windows file time, a count of 100-nanosecond ticks since 1601-01-01 UTC.
        /// DateTime.MinValue marks an error that never happened and is written as "0", because
        /// ToFileTimeUtc throws for dates before 1601.
        /// </summary>
        public void SaveDalvoniaErrors()
        {
            XmlDocument doc = new XmlDocument();

            XmlNode rootNode = doc.CreateElement("DalvoniaErrors");

            XmlElement mapEl = doc.CreateElement("LastAccountExpired");
            // Worked example: a UTC value of 1601-01-02 00:00 is one day of ticks, 86400 ×
            // 10,000,000 = 864000000000, so the element text is "864000000000". These first nine
            // elements have no try, so any other pre-1601 value throws out of the method and
            // nothing is saved.
            mapEl.InnerText = _DalvoniaErrors.LastAccountExpired != DateTime.MinValue ? _DalvoniaErrors.LastAccountExpired.ToFileTimeUtc().ToString() : "0";
            rootNode.AppendChild(mapEl);

            mapEl = doc.CreateElement("LastAccountSuspended");
            mapEl.InnerText = _DalvoniaErrors.LastAccountSuspended != DateTime.MinValue ? _DalvoniaErrors.LastAccountSuspended.ToFileTimeUtc().ToString() : "0";
            rootNode.AppendChild(mapEl);

            mapEl = doc.CreateElement("LastAccountQuotaExceeded");
            mapEl.InnerText = _DalvoniaErrors.LastAccountQuotaExceeded != DateTime.MinValue ? _DalvoniaErrors.LastAccountQuotaExceeded.ToFileTimeUtc().ToString() : "0";
            rootNode.AppendChild(mapEl);

            mapEl = doc.CreateElement("LastUserSuspended");
            mapEl.InnerText = _DalvoniaErrors.LastUserSuspended != DateTime.MinValue ? _DalvoniaErrors.LastUserSuspended.ToFileTimeUtc().ToString() : "0";
            rootNode.AppendChild(mapEl);

            mapEl = doc.CreateElement("LastInvalidUsername");
            mapEl.InnerText = _DalvoniaErrors.LastInvalidUsername != DateTime.MinValue ? _DalvoniaErrors.LastInvalidUsername.ToFileTimeUtc().ToString() : "0";
            rootNode.AppendChild(mapEl);

            mapEl = doc.CreateElement("LastInvalidPassword");
            mapEl.InnerText = _DalvoniaErrors.LastInvalidPassword != DateTime.MinValue ? _DalvoniaErrors.LastInvalidPassword.ToFileTimeUtc().ToString() : "0";
            rootNode.AppendChild(mapEl);

            mapEl = doc.CreateElement("LastUserQuotaExceeded");
            mapEl.InnerText = _DalvoniaErrors.LastUserQuotaExceeded != DateTime.MinValue ? _DalvoniaErrors.LastUserQuotaExceeded.ToFileTimeUtc().ToString() : "0";
            rootNode.AppendChild(mapEl);

            mapEl = doc.CreateElement("LastMachineSuspended");
            mapEl.InnerText = _DalvoniaErrors.LastMachineSuspended != DateTime.MinValue ? _DalvoniaErrors.LastMachineSuspended.ToFileTimeUtc().ToString() : "0";
            rootNode.AppendChild(mapEl);

            mapEl = doc.CreateElement("LastMachineArchived");
            mapEl.InnerText = _DalvoniaErrors.LastMachineArchived != DateTime.MinValue ? _DalvoniaErrors.LastMachineArchived.ToFileTimeUtc().ToString() : "0";
            rootNode.AppendChild(mapEl);

            //ColdQuota
            try
            {
                // From here on, each element has its own empty catch. A throw in ToFileTimeUtc
                // happens before AppendChild, so the failed element is left out and the rest of
                // the file is still written.
                mapEl = doc.CreateElement("LastColdStorageExceeded");
                mapEl.InnerText = _DalvoniaErrors.LastColdStorageExceeded != DateTime.MinValue ? _DalvoniaErrors.LastColdStorageExceeded.ToFileTimeUtc().ToString() : "0";
                rootNode.AppendChild(mapEl);
            }
            catch { }

            try
            {
                // A missing value here is written as "0" like the others, so anything reading this
                // file sees 0 and cannot tell it from "never checked".
                mapEl = doc.CreateElement("LastServerAuthCheck");
                mapEl.InnerText = _DalvoniaErrors.LastServerAuthCheck != DateTime.MinValue ? _DalvoniaErrors.LastServerAuthCheck.ToFileTimeUtc().ToString() : "0";
                rootNode.AppendChild(mapEl);
            }
            catch { }

            try
            {
                mapEl = doc.CreateElement("LastMachineDeleted");
                mapEl.InnerText = _DalvoniaErrors.LastMachineDeleted != DateTime.MinValue ? _DalvoniaErrors.LastMachineDeleted.ToFileTimeUtc().ToString() : "0";
                rootNode.AppendChild(mapEl);
            }
            catch { }

            try
            {
                mapEl = doc.CreateElement("LastLowSpaceInstantError");
                mapEl.InnerText = _DalvoniaErrors.LastLowSpaceInstantError != DateTime.MinValue ? _DalvoniaErrors.LastLowSpaceInstantError.ToFileTimeUtc().ToString() : "0";
                rootNode.AppendChild(mapEl);
            }
            catch { }

            try
            {
                mapEl = doc.CreateElement("LastLowSpaceColdError");
                mapEl.InnerText = _DalvoniaErrors.LastLowSpaceColdError != DateTime.MinValue ? _DalvoniaErrors.LastLowSpaceColdError.ToFileTimeUtc().ToString() : "0";
                rootNode.AppendChild(mapEl);
            }
            catch { }

            try
            {
                mapEl = doc.CreateElement("LastCESDiskFull");
                mapEl.InnerText = _DalvoniaErrors.LastCESDiskFull != DateTime.MinValue ? _DalvoniaErrors.LastCESDiskFull.ToFileTimeUtc().ToString() : "0";
                rootNode.AppendChild(mapEl);
            }
            catch { }

            try
            {
                // Same pattern as the elements above: MinValue becomes "0", and an out-of-range
                // date drops only this element.
                mapEl = doc.CreateElement("LastBackupDisabledError");
                mapEl.InnerText = _DalvoniaErrors.LastBackupDisabledError != DateTime.MinValue ? _DalvoniaErrors.LastBackupDisabledError.ToFileTimeUtc().ToString() : "0";
                rootNode.AppendChild(mapEl);
            }
            catch { }

            try
            {
                mapEl = doc.CreateElement("LastUnconfirmedEmail");
                mapEl.InnerText = _DalvoniaErrors.LastUnconfirmedEmail != DateTime.MinValue ? _DalvoniaErrors.LastUnconfirmedEmail.ToFileTimeUtc().ToString() : "0";
                rootNode.AppendChild(mapEl);
            }
            catch { }

            try
            {
                // This is the last optional element. Its order in the file follows the order of
                // the blocks in this method.
                mapEl = doc.CreateElement("LastHomeDeletion");
                mapEl.InnerText = _DalvoniaErrors.LastHomeDeletion != DateTime.MinValue ? _DalvoniaErrors.LastHomeDeletion.ToFileTimeUtc().ToString() : "0";
                rootNode.AppendChild(mapEl);
            }
            catch { }

            // The root is attached only after all its children are built, so the document has a
            // single document element when SaveXml receives it.
            doc.AppendChild(rootNode);
            SaveXml(doc, _DalvoniaPaths.DalvoniaErrorManagment);
        }

        /// <summary>
        /// Every path is the cache folder joined with a fixed folder name, and OSSepChar is
        /// appended so each path ends with a separator. For example, a cache folder "D:\Work" and a
        /// folder name "Thumbs" give "D:\Work\Thumbs" followed by the separator. When CacheFolder
        /// is null or empty, nothing changes and the previous paths stay.
        /// </summary>
        public void UpdatePaths()
        {
            if (!string.IsNullOrEmpty(_Configurations.CacheFolder))
            {
                _DalvoniaPaths.BackupCacheDirectory = ZlpPathHelper.Combine(_Configurations.CacheFolder, BackupCacheDirectoryName) + OSSepChar;
                _DalvoniaPaths.SQLBackupCacheDirectory = ZlpPathHelper.Combine(_Configurations.CacheFolder, SQLBackupCacheDirectoryName) + OSSepChar;
                _DalvoniaPaths.ThumbsCacheFolderPath = ZlpPathHelper.Combine(_Configurations.CacheFolder, ThumbsCacheFolderName) + OSSepChar;
                _DalvoniaPaths.DeDupTempFolderPath = ZlpPathHelper.Combine(_Configurations.CacheFolder, DeDupTempFolderName) + OSSepChar;
                _DalvoniaPaths.OnlineTempPath = ZlpPathHelper.Combine(_Configurations.CacheFolder, OnlineTempPathName) + OSSepChar;
                _DalvoniaPaths.xDeltaTempFolder = ZlpPathHelper.Combine(_Configurations.CacheFolder, xDeltaTempFolderName) + OSSepChar;
                _DalvoniaPaths.RSyncTempFolder = ZlpPathHelper.Combine(_Configurations.CacheFolder, RSyncTempFolderName) + OSSepChar;
                _DalvoniaPaths.RAWImagesCach = ZlpPathHelper.Combine(_Configurations.CacheFolder, RAWImagesCachName) + OSSepChar;
                _DalvoniaPaths.VSSCache = ZlpPathHelper.Combine(_Configurations.CacheFolder, VSSCacheName) + OSSepChar;
                _DalvoniaPaths.CESTempFolder = ZlpPathHelper.Combine(_Configurations.CacheFolder, CESTempFolderName) + OSSepChar;
                _DalvoniaPaths.CESSignTemp = ZlpPathHelper.Combine(_Configurations.CacheFolder, CESSignTempName) + OSSepChar;

                // These two are built from xDeltaTempFolder and RSyncTempFolder, which were just
                // assigned above, so they must stay after those lines. Both use the same
                // DeltaBlocksTempName and differ only by their parent folder.
                _DalvoniaPaths.xDeltaBlocksTemp = ZlpPathHelper.Combine(_DalvoniaPaths.xDeltaTempFolder, DeltaBlocksTempName) + OSSepChar;
                _DalvoniaPaths.RSyncBlocksTemp = ZlpPathHelper.Combine(_DalvoniaPaths.RSyncTempFolder, DeltaBlocksTempName) + OSSepChar;
            }
        }

        /// <summary>
        /// Returns false without touching _brandingVars when the brand options file is missing.
        /// Returns false after clearing the company and product names when an exception reaches the
        /// outer catch, mainly from Load on unreadable or malformed XML. Otherwise it returns true,
        /// even if none of the expected nodes exist.
        /// </summary>
        public bool LoadBrandingVars()
        {
            string brandOptPath = GetBrandOptionsPath();
            if (!ZlpIOHelper.FileExists(brandOptPath))
                return false;

            try
            {
                XmlDocument brandDoc = new XmlDocument();
                brandDoc.Load(brandOptPath);

                try
                {
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/CompanyName");
                    // A missing or empty node keeps whatever value the field already held. Only an
                    // exception resets it to empty.
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                        _brandingVars.CompanyName = node.InnerText;
                }
                catch (Exception)
                {
                    _brandingVars.CompanyName = string.Empty;
                }

                try
                {
                    // ProductName matters beyond display, because it decides the cache and hybrid
                    // folder names further down.
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/ProductName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                        _brandingVars.ProductName = node.InnerText;
                }
                catch (Exception)
                {
                    _brandingVars.ProductName = string.Empty;
                }

                try
                {
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/ResellerID");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                        _brandingVars.ResellerID = node.InnerText;
                }
                catch (Exception)
                {
                    _brandingVars.ResellerID = string.Empty;
                }

                try
                {
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/ResellerServiceURL");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                        _brandingVars.ResellerServiceURL = node.InnerText;
                }
                catch (Exception)
                {
                    _brandingVars.ResellerServiceURL = string.Empty;
                }

                try
                {
                    // A found value sets both MainExecName and ProductExeName. The catch resets
                    // only MainExecName to its default and leaves ProductExeName as it was.
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/MainExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                    {
                        MainExecName = node.InnerText;
                        _brandingVars.ProductExeName = node.InnerText;
                    }
                }
                catch (Exception)
                {
                    MainExecName = "Dalvonia.exe";
                }

                try
                {
                    // As with the main executable, a found value sets both the field and the
                    // matching _brandingVars entry.
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/RestoreExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                    {
                        DalvoniaRestoreAppName = node.InnerText;
                        _brandingVars.RestoreExeName = node.InnerText;
                    }
                }
                catch (Exception)
                {
                    DalvoniaRestoreAppName = "DalvoniaRestore.exe";
                }

                try
                {
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/RestoreExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                        DalvoniaRestoreAppName = node.InnerText;
                }
                catch (Exception)
                {
                    DalvoniaRestoreAppName = "DalvoniaRestore.exe";
                }

                try
                {
                    // Missing or empty nodes leave DalvoniaLauncherAppName unchanged. The literal
                    // default is used only when reading throws.
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/LauncherExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                        DalvoniaLauncherAppName = node.InnerText;
                }
                catch (Exception)
                {
                    DalvoniaLauncherAppName = "DalvoniaLauncher.exe";
                }

                try
                {
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/PWCheckExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                        DalvoniaPWCheckAppName = node.InnerText;
                }
                catch (Exception)
                {
                    DalvoniaPWCheckAppName = "DalvoniaPasswordCheck.exe";
                }

                try
                {
                    // Follows the same rule as the launcher and password-check names: the default
                    // applies only on an exception, not when the node is missing.
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Vars/ServiceExeName");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                        DalvoniaServiceExeName = node.InnerText;
                }
                catch (Exception)
                {
                    DalvoniaServiceExeName = "DalvoniaService.exe";
                }

                // The folder names are derived from the product name. A product called "Acme"
                // gives "_AcmeCache" and "_AcmeHybrid". A product named exactly "Cache" gives
                // "_Cache" rather than "_CacheCache", and exactly "Hybrid" gives "_Hybrid".
                // string.Compare here is case-sensitive, so "cache" still becomes "_cacheCache".
                if (!string.IsNullOrEmpty(_brandingVars.ProductName))
                {
                    DalvoniaCacheDirName = string.Compare(_brandingVars.ProductName, "Cache") == 0 ? "_Cache" : string.Format("_{0}Cache", _brandingVars.ProductName);
                    HybridFolderName = string.Compare(_brandingVars.ProductName, "Hybrid") == 0 ? "_Hybrid" : string.Format("_{0}Hybrid", _brandingVars.ProductName);
                    if (string.IsNullOrEmpty(DalvoniaCacheDirName))
                        DalvoniaCacheDirName = "_DalvoniaCache";
                }

                try
                {
                    // The node text must be an integer. Text like "abc" makes Convert.ToInt32
                    // throw and falls back to FullyBranded, as a missing node does. A number with
                    // no matching BrandType member is still cast and stored as is.
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Config/BrandType");
                    if (node != null)
                    {
                        _brandingVars.brandType = (BrandingVars.BrandType)Convert.ToInt32(node.InnerText);
                    }
                    else
                    {
                        _brandingVars.brandType = BrandingVars.BrandType.FullyBranded;
                    }
                }
                catch (Exception)
                {
                    _brandingVars.brandType = BrandingVars.BrandType.FullyBranded;
                }

                try
                {
                    // A present node is assigned even when its text is empty. A missing node
                    // leaves BrandLinkId unchanged.
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Config/BrandLinkId");
                    if (node != null)
                    {
                        _brandingVars.BrandLinkId = node.InnerText;
                    }
                }
                catch (Exception)
                {
                    _brandingVars.BrandLinkId = string.Empty;
                }

                try
                {
                    // Only the exact lowercase text "true" hides the signup button. "True", "1" or
                    // "yes" all keep it shown.
                    XmlNode node = brandDoc.SelectSingleNode("Brand/Config/HideSignup");
                    if (node != null)
                    {
                        _brandingVars.ShowSignupButton = node.InnerText != "true";
                    }
                    else
                    {
                        _brandingVars.ShowSignupButton = true;
                    }
                }
                catch (Exception)
                {
                    _brandingVars.ShowSignupButton = true;
                }

                // Set as soon as the file has loaded, no matter how many of the variables above
                // were actually found.
                _brandingVars.IsBranded = true;
                return true;
            }
            catch (Exception)
            {
                // Reached mostly when the file cannot be loaded or parsed. The other fields keep
                // their previous values; only the names and the branded flag are reset.
                _brandingVars.CompanyName = string.Empty;
                _brandingVars.ProductName = string.Empty;
                _brandingVars.IsBranded = false;
                return false;
            }
        }
    }
}
