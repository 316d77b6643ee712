using System;
using System.Collections.Generic;
using System.Xml;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    #region delegates

    //use for reporting to backup manager class which will call UI event
    //dPercentage = progress indicator for current file
    //dWholePercentage = progress indicator for whole files
    internal delegate void ReportProgress(string sFileName, double dPercentage, double dWholePercentage);
    internal delegate void ReportSpeed(double dSpeed);

    /// <summary>
    /// file processed and copied
    /// </summary>
    internal delegate void FileProcessingCompleted(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bIsBlockLevelFile = false);
    internal delegate void BakupPluginErrorOcurred(DalvoniaErrorCodes enumErrorCode, string sErrorMessage);
    #endregion

    #region interface
    
    interface IBackupPlugin
    {
        #region common backup plugin functions

        string vProcessFile(ZetaLongPaths.IZlpFileSystemInfo fsiSourceFile, string sDestinationPath, 
                            bool bGenerateMetaData, out bool bAborted, 
                            ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null,
                            bool bCopyOnly =false, string sFileIDFromServer = null); 

        string vProcessFile(string sFileName, string sVolumePath, string sDestinationPath, 
                            bool bGenerateMetaData, out bool bAborted, 
                            ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, 
                            bool bCopyOnly = false, string sFileIDFromServer = null);

        string vProcessFile(CompressorFileInfo file, string sDestinationPath, 
                            bool bGenerateMetaData, out bool bAborted, 
                            ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, 
                            bool bCopyOnly = false, string sFileIDFromServer = null);

        string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, 
                                     bool bGenerateMetaData, out bool bAborted, 
                                     ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, 
                                     bool bCopyOnly = false, string sFileIDFromServer = null);

        // each plugin should be able to generate meta data for backed up files   
        bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null, DataSelectionScaner.OCRValidator OCRVal = null);
        //pass settings to the plugin; if the plugin do not understand the configuration then return false
        bool bSetSettings(XmlDocument xdocSettings);

        // pause, resume and abort current process. mostly needed for huge file handling
        void vPause();
        void vResume();

        /// <summary>
        /// monitoring thread which keep track for any haning occurred 
        /// </summary>
        void ThMonitor();
        void vAbortFile(String sFilePath);
        #endregion

        #region events

        // called to report progress/failure/success
        event ReportSpeed ReportedSpeedEvent;
        event ReportProgress ReportedProgressEvent;
        event FileProcessingCompleted FileProcessingCompletedEvent;
        event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;
        #endregion

        #region Public Properties

        // return the current hash
        String Hash { get; }

        String SmallThumbnailHash { get; set; }
        String LargeThumbnailHash { get; set; }

        Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes { set; }

        #endregion
    }

    #endregion
}
