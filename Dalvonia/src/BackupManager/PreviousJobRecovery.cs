/*
 * Collects every *._GSxml file left in the de-dup temp folder, deletes each one and returns their
 * full paths. If listing the folder throws, null is returned and both out arrays stay null.
 */
using System;
using System.Collections.Generic;
using ZetaLongPaths;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    class PreviousJobRecovery
    {
        public string[] sArrCheckForPendingCheckDeDupGSXML(out string[] sArrFilesNames,out DalvoniaErrorCodes[] enumArrErrorCodes)
        {
            string[] sArrPendingCheckDeDupGSXML = null;
            sArrFilesNames = null;
            enumArrErrorCodes = null;
            try
            {
                ZlpFileInfo [] files = ZlpIOHelper.GetFiles(CoreStaticMembers.oSettings.DeDupTempFolderPath, "*._GSxml");
                List<string> lstGetFiles = new List<string>();
                for (int i = 0; i < files.Length; i++)
                {
                    lstGetFiles.Add(files[i].FullName);
                }
                sArrPendingCheckDeDupGSXML = lstGetFiles.ToArray();
                sArrFilesNames = new string[sArrPendingCheckDeDupGSXML.Length];
                // Both out arrays have the same length as the returned paths but keep default
                // values: null names and default(DalvoniaErrorCodes).
                enumArrErrorCodes = new DalvoniaErrorCodes[sArrPendingCheckDeDupGSXML.Length];
                for (int i = 0; i < sArrPendingCheckDeDupGSXML.Length; i++)
                {
                    // A failed delete is ignored, so a returned path may still exist on disk.
                    try { ZlpIOHelper.DeleteFile(sArrPendingCheckDeDupGSXML[i]); }
                    catch (Exception) { }
                }
                return sArrPendingCheckDeDupGSXML;
            }
            catch (Exception) { return sArrPendingCheckDeDupGSXML; }
        }
        
    }
}
