/*
 * Backs up the document libraries of the job's sites into local folders under the job's
 * destination. startBackup checks the job, creates the status handler and the sites client, then
 * for each site takes a token, lists its drives and hands each drive's root or each selected
 * folder or file to SaveFolder or SaveFile. SaveFolder walks sub-folders recursively and sends
 * in-range files to SaveFile, which downloads in chunks and records a file's remark in
 * m_FileError. That field is cleared per site and decides whether the site ends Failed or Success.
 * The fields are set in startBackup, so the other methods work only after it has begun.
 */
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EnumSharePoint
{
    /// <summary>
    /// Backs up the document libraries of the job's sites into the job's destination, one folder
    /// per site and library, as OneDriveEnurum does for the users' drives.
    /// </summary>
    public class MigrationSharePoint
    {
        private SitesOperations m_objSites;
        private CExecutionHandlerForBackend m_CExeHandler;
        private readonly XmlUserMappingService m_objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Set once per run and tested only in SaveFolder, so files picked one by one in a
        /// selective job are saved whatever their date.
        /// </summary>
        private string m_DateFilter;
        /// <summary>
        /// Holds the remark of the last file of the current site that reported one; any non-null
        /// value marks the whole site Failed.
        /// </summary>
        private string m_FileError;

        public async Task startBackup(Job objJob, LogGenerator objLogger)
        {
            if (objJob.SitesList == null || objJob.SitesList.Count == 0)
            {
                objLogger.WriteLog("No site was selected");
                return;
            }

            Credential cred = objJob.SourceCredential;
            if (cred == null || objJob.DestinationPath == null)
            {
                objLogger.WriteLog("The job has no credentials or no destination");
                return;
            }

            // A job stop is read from this handler before each site, before each entry of a folder
            // and after a site's drives are done.
            m_CExeHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), objJob.Id);
            m_objSites = new SitesOperations(cred.TenantId, cred.ClientId, cred.ClientSecret, objLogger);
            m_DateFilter = objJob.dateFilterSharepoint;
            // An incremental job writes into the same dateless folder on every run, as the mail job does.
            string backupFolder = Path.Combine(objJob.DestinationPath, "SharePoint_Backup" + (objJob.incrementalSharePoint ? "" : DateTime.Now.ToString("yyyyMMdd_HHmmss")));

            foreach (Items site in objJob.SitesList)
            {
                // A stop does not break the loop: every remaining site is still visited and marked
                // Stopped, so each site gets a final status.
                if (m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                {
                    objLogger.WriteLog("Process Stopped by User");
                    m_objMappingService.UpdateStatus(objJob.Id, site.Id, TypeEnum.SharePoint, StatusEnum.Stopped, "Stopped By User");
                    continue;
                }

                try
                {
                    string error = "";
                    // A fresh token is taken for each site; a failed fetch fills error and fails
                    // only this site.
                    string token = new TokkenHandler(cred.TenantId, cred.ClientId, cred.ClientSecret, objLogger).GetToken(ref error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        objLogger.WriteLog($"[Error]: {error}");
                        m_objMappingService.UpdateStatus(objJob.Id, site.Id, TypeEnum.SharePoint, StatusEnum.Failed, error);
                        continue;
                    }

                    // In a selective job a site with picked folders or files gets only those; a site
                    // without any is backed up whole.
                    List<Items> picks = objJob.SharePointBool && objJob.SiteListSelect != null
                        ? objJob.SiteListSelect.Where(x => x.Id == site.Id && x.isSelected && x.Paths != null && x.Paths != "//").ToList()
                        : new List<Items>();
                    // Cleared here so that a file error from an earlier site does not fail this
                    // one.
                    m_FileError = null;
                    // The site's Id names its folder when it has no Name, e.g.
                    // "<destination>\SharePoint_Backup<stamp>\<site>\<library>".
                    string sitePath = Path.Combine(backupFolder, site.Name ?? site.Id);
                    foreach (var drive in await m_objSites.GetDrivesAsync(token, site.Id, objLogger, m_CExeHandler))
                    {
                        string drivePath = Path.Combine(sitePath, drive.Name);
                        // With no picks for the site, every drive is saved from its root; with
                        // picks, only the picked entries of each drive are saved.
                        if (picks.Count == 0)
                            await SaveFolder(token, objJob.Id, site.Id, drive.Id, "root", drivePath, objLogger);

                        foreach (Items pick in picks.Where(x => x.driveId == drive.Id))
                        {
                            string pickPath = Path.Combine(drivePath, pick.folderPaths ?? "", pick.Name);
                            // A pick with a folderId is a folder; otherwise it is a single file,
                            // whose size is fetched first for the chunked download.
                            if (pick.folderId != null)
                                await SaveFolder(token, objJob.Id, site.Id, drive.Id, pick.folderId, pickPath, objLogger);
                            else
                                await SaveFile(token, objJob.Id, site.Id, drive.Id, pick.fileId, pick.Name,
                                    (await m_objSites.GetFileDetailsAsync(token, drive.Id, pick.fileId)).Size, pickPath, objLogger);
                        }
                    }

                    // A stop outranks a file error: the order is Stopped, then Failed, then
                    // Success.
                    bool stopped = m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopped;
                    m_objMappingService.UpdateStatus(objJob.Id, site.Id, TypeEnum.SharePoint,
                        stopped ? StatusEnum.Stopped : m_FileError != null ? StatusEnum.Failed : StatusEnum.Success, stopped ? "Stopped By User" : m_FileError);
                }
                catch (Exception ex)
                {
                    // Any exception, including one from listing drives, fails this site only, and
                    // the loop goes on to the next site.
                    objLogger.WriteLog($"[Exception]: {ex.Message}");
                    m_objMappingService.UpdateStatus(objJob.Id, site.Id, TypeEnum.SharePoint, StatusEnum.Failed, ex.Message);
                }
            }
        }

        /// <summary>
        /// Saves the files of one library folder and, below it, of its sub-folders.
        /// </summary>
        private async Task SaveFolder(string token, string jobId, string siteId, string driveId, string folderId, string localPath, LogGenerator logger)
        {
            // Created before listing, so an empty library or folder still appears in the backup.
            Directory.CreateDirectory(localPath);

            foreach (var item in await m_objSites.GetSharePointItemsAsync(token, siteId, driveId, folderId, logger: logger))
            {
                // Returning leaves only this folder; each parent checks again at its next entry,
                // so the whole walk unwinds.
                if (m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                    return;

                string itemPath = Path.Combine(localPath, item.Name);
                if (item.IsFolder)
                {
                    await SaveFolder(token, jobId, siteId, driveId, item.Id, itemPath, logger);
                    continue;
                }

                // Files outside the date range are skipped without any status or log.
                if (EnumOneDrive.OneDriveEnurum.IsInDateRange(m_DateFilter, item.LastdateTime))
                    await SaveFile(token, jobId, siteId, driveId, item.Id, item.Name, item.Size, itemPath, logger);
            }
        }

        /// <summary>
        /// Saves one library file in chunks, with its progress under the job.
        /// </summary>
        private async Task SaveFile(string token, string jobId, string siteId, string driveId, string fileId, string name, long size, string itemPath, LogGenerator logger)
        {
            var progress = new FileProgressStatus
            {
                JobId = jobId,
                UserId = siteId,
                FileId = fileId,
                FileName = name,
                SourcePath = siteId,
                DestinationPath = itemPath,
                Status = "Running",
                Type = "SharePoint",
                UploadedBytes = "0",
            };
            await m_objSites.DownloadLargeFileInChunks(token, driveId, fileId, itemPath, size, progress, jobId, logger);
            // Only a non-empty Remark counts as a failure; the site keeps the last such remark.
            if (!string.IsNullOrEmpty(progress.Remark))
                m_FileError = progress.Remark;
        }
    }
}
