using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.IO;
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

            m_CExeHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), objJob.Id);
            m_objSites = new SitesOperations(cred.TenantId, cred.ClientId, cred.ClientSecret, objLogger);
            string backupFolder = Path.Combine(objJob.DestinationPath, "SharePoint_Backup" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            foreach (Items site in objJob.SitesList)
            {
                if (m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                {
                    objLogger.WriteLog("Process Stopped by User");
                    break;
                }

                try
                {
                    string error = "";
                    string token = new TokkenHandler(cred.TenantId, cred.ClientId, cred.ClientSecret, objLogger).GetToken(ref error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        objLogger.WriteLog($"[Error]: {error}");
                        m_objMappingService.UpdateStatus(objJob.Id, site.Id, TypeEnum.SharePoint, StatusEnum.Failed, error);
                        continue;
                    }

                    string sitePath = Path.Combine(backupFolder, site.Name ?? site.Id);
                    foreach (var drive in await m_objSites.GetDrivesAsync(token, site.Id, objLogger, m_CExeHandler))
                    {
                        await SaveFolder(token, objJob.Id, site.Id, drive.Id, "root", Path.Combine(sitePath, drive.Name), objLogger);
                    }

                    bool stopped = m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopped;
                    m_objMappingService.UpdateStatus(objJob.Id, site.Id, TypeEnum.SharePoint,
                        stopped ? StatusEnum.Stopped : StatusEnum.Success, stopped ? "Stopped By User" : null);
                }
                catch (Exception ex)
                {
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
            Directory.CreateDirectory(localPath);

            foreach (var item in await m_objSites.GetSharePointItemsAsync(token, siteId, driveId, folderId, logger: logger))
            {
                if (m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                    return;

                string itemPath = Path.Combine(localPath, item.Name);
                if (item.IsFolder)
                {
                    await SaveFolder(token, jobId, siteId, driveId, item.Id, itemPath, logger);
                    continue;
                }

                var progress = new FileProgressStatus
                {
                    JobId = jobId,
                    UserId = siteId,
                    FileId = item.Id,
                    FileName = item.Name,
                    SourcePath = siteId,
                    DestinationPath = itemPath,
                    Status = "Running",
                    Type = "SharePoint",
                    UploadedBytes = "0",
                };
                await m_objSites.DownloadLargeFileInChunks(token, driveId, item.Id, itemPath, item.Size, progress, jobId, logger);
            }
        }
    }
}
