using System;
using Dalvonia.CommonTypes;
using ZetaLongPaths;
using LanreNor;

namespace Dalvonia.BackupManager
{
    partial class FilesCopier
    {
        #region IBackupPlugin members of the snapshot and block-level paths

        // The SHA-256 of the file being (or last) copied.
        string IBackupPlugin.Hash
        {
            get
            {
                if (fsiSourceFile == null)
                    throw new InvalidOperationException("Hash is not ready");
                return sGenerateHash(fsiSourceFile.FullName);
            }
        }

        // Copies the file through its snapshot path (sVolumePath) when there is one; the metadata
        // names the original file.
        public string vProcessFile(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            string sReadPath = string.IsNullOrEmpty(sVolumePath) ? sFileName : sVolumePath;
            string sDstFileName = vProcessFile(new ZlpFileInfo(sReadPath), sDestination, false, out bAborted, CSVal, OCRVal, bCopyOnly, sFileIDFromServer);
            fsiSourceFile = new ZlpFileInfo(sFileName);

            if (bGenerateMetaData && !bAborted && !string.IsNullOrEmpty(sDstFileName) && ZlpIOHelper.FileExists(sDstFileName))
            {
                bool isColdStorageItem = false;
                if (CSVal != null)
                {
                    isColdStorageItem = CSVal.IsColdStorageFile(sFileName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                    isColdStorageItem = Settings.ValidateColdStorageitem(isColdStorageItem);
                }

                if (bGenerateMetaDataFile(sDstFileName + ".gsxml", false, "", isColdStorageItem, null, OCRVal))
                    FileProcessingCompletedEvent(sFileName, DalvoniaErrorCodes.COR_SUCCESS, false);
            }
            return sDstFileName;
        }

        // A copy needs no block-level handling: the file described is copied as it is.
        public string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(file.SourceFileInfo, sDestinationPath, bGenerateMetaData, out bAborted, CSVal, OCRVal, bCopyOnly, sFileIDFromServer);
        }

        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
