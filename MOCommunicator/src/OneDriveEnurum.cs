/*
 * Backs up each OneDrive user of a job to a local folder. startBackup walks the job's users and
 * marks Stopped any user it reaches while the job is Stopping. It runs UserDrive for each
 * remaining user on a pool thread and waits for it, so users are handled one at a time. UserDrive
 * gets a token from the job's source credential, lists either the whole drive or only the picked
 * items, and passes them to ProcessDriveItems. ProcessDriveItems recurses into folders and
 * downloads files that fall inside the date filter in ranged chunks. Item errors collect in the
 * shared m_ItemError field and decide each user's final status.
 */
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using RestSharp.Serializers.Json;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using static MOCommunicator.OneDriveOperations;

namespace EnumOneDrive;

public partial class OneDriveEnurum
{
    MOCommunicator.TokkenHandler m_objTokenHandler = null;

    CommonAPI.LogGenerator m_objLogger = null;

    LocalOprations.CExecutionHandlerForBackend m_CExeHandler = null;

    LocalOprations.CExecutionHandlerForBackend m_objExecutionHandler = null;
    /// <summary>
    /// Allows three users at once, but startBackup waits on each user's task before taking the next
    /// user, so at most one permit is held.
    /// </summary>
    Semaphore m_SemaphoreForUsersControl = new Semaphore(3, 3);

    Credentials m_SrcCred = new Credentials();

    LocalOprations.XmlUserMappingService m_objMappingService = new LocalOprations.XmlUserMappingService();

    LocalOprations.XmlFileProgressService m_objProgressService = new LocalOprations.XmlFileProgressService();

    string m_JobId = "";

    /// <summary>
    /// Last error message seen while processing the current user's items. UserDrive clears it at
    /// the start and reads it at the end to choose Failed over Success.
    /// </summary>
    string m_ItemError = null;

    /// <summary>
    /// Date range text from the job, checked by IsInDateRange before each file download; null or
    /// unsplittable text means no filter.
    /// </summary>
    string m_DateFilter = null;

    /// <summary>
    /// When true, the backup folder name carries no timestamp, so repeated runs write into the same
    /// folder.
    /// </summary>
    bool m_Incremental = false;

    public OneDriveEnurum( TokkenHandler tokenHandler, CommonAPI.LogGenerator logger, CExecutionHandlerForBackend exeHandler)
    {
        m_objTokenHandler = tokenHandler;
        m_objLogger = logger;
        m_CExeHandler = exeHandler;
    }

    /// <summary>
    /// For the backend: startBackup takes the credentials, logger and stop handler from the job.
    /// </summary>
    public OneDriveEnurum()
    {
    }
    /// <summary>
    /// Must run before UserDrive, because it sets the job id, date filter, incremental flag and
    /// source credential that UserDrive and the downloads read.
    /// </summary>
    public async Task startBackup(CommonAPI.Job objJob, CommonAPI.LogGenerator objLogger)
    {

        List<Task> LiSiteList = new List<Task>();
        m_objLogger = objLogger;
        m_JobId = objJob.Id;
        m_DateFilter = objJob.dateFilterOneDrive;
        m_Incremental = objJob.incrementalOndrive;
        // A handler passed to the three-argument constructor is kept, and otherwise a new one is
        // built for this job.
        m_CExeHandler ??= new CExecutionHandlerForBackend(new XmlExecutionStatusService(), objJob.Id);

        // A job without OneDrive selected ends here, before credentials or users are touched.
        if (!objJob.isDriveSelected)
        {
            objLogger.WriteLog("Drive was not selected", 43, nameof(startBackup));
            return;
        }
        
        
        
        m_SrcCred = new Credentials
        {
            TenantId = objJob.SourceCredential.TenantId,
            ClientId = objJob.SourceCredential.ClientId,
            ClientSecret = objJob.SourceCredential.ClientSecret
        };

        if(m_SrcCred == null)
        {
            return;
        }

        //Destination creds
        string destinationPath = objJob.DestinationPath;

        if(destinationPath == null)
        {
            return;
        }



        for (int i=0; i < objJob.OneDriveUsersList.Count; i++)
        {

            Items userItem = objJob.OneDriveUsersList[i];


            CommonAPI.StatusEnum CurrentJobStatus = m_CExeHandler.GetCurrentJobStatus();

            // Only Stopping is tested here. The user is marked Stopped and the loop continues, so
            // every remaining user is marked the same way.
            if (CurrentJobStatus == CommonAPI.StatusEnum.Stopping)
            {
                objLogger.WriteLog("Process Stopped by User", 79, nameof(startBackup));
                m_objMappingService.UpdateStatus(m_JobId, userItem.Id, TypeEnum.OneDrive, StatusEnum.Stopped, "Stopped By User");
                continue;
            }
            m_SemaphoreForUsersControl.WaitOne();

            Task UserWork = Task.Run(async () =>
            {
                try
                {
                    User mapping = new User
                    {
                        UserId = userItem.Id,
                        Name = userItem.Name,
                        destination = destinationPath
                    };


                    // In a selective job a user with picked folders gets only those; a user without
                    // any is backed up whole.
                    List<Items> picks = objJob.OneDriveBackupBool && objJob.OneDriveSelect != null
                        ? objJob.OneDriveSelect.Where(x => x.Id == userItem.Id && x.isSelected && x.Paths != null && x.Paths != "//").ToList()
                        : new List<Items>();
                    await UserDrive(mapping, objLogger, picks);

                }
                finally
                {
                    m_SemaphoreForUsersControl.Release();
                }
            });


            // Blocking on the task keeps users strictly in order, and the finally above releases
            // the semaphore even if UserDrive throws.
            UserWork.Wait();
        }





    }


    public async Task UserDrive(User objUser, LogGenerator logger, List<Items> picks = null)
    {
        string error = "";
        string user = objUser.UserId;
        m_ItemError = null;
        try
        {

            // Initial Authentication (Admin/App Token)
            TokkenHandler srcTokenHandler = new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger);
            m_objTokenHandler = srcTokenHandler;
            string token = srcTokenHandler.GetToken(ref error);

            // Failure is judged by the error text, not by the token value. A token error marks the
            // user Failed and returns.
            if (!string.IsNullOrEmpty(error))
            {
                logger.WriteLog($"[Error]: {error}", 135, nameof(UserDrive));
                m_objMappingService.UpdateStatus(m_JobId, user, TypeEnum.OneDrive, StatusEnum.Failed, error);
                return;
            }

            // Prepare Local Path
            string basePath = Path.Combine(objUser.destination, objUser.Name);
            // An incremental job writes into the same dateless folder on every run, as the mail job does.
            string SaveFolder = Path.Combine(basePath, "OneDrive_Backup" + (m_Incremental ? "" : DateTime.Now.ToString("yyyyMMdd_HHmmss")));

            // Start Recursive Fetching
            OneDriveOperations objMo = new OneDriveOperations(m_objTokenHandler, logger, m_CExeHandler);

            picks ??= new List<Items>();
            // With picks, the whole-drive listing is skipped. The empty result makes the first
            // ProcessDriveItems call do nothing, so only the picks below are saved.
            List<ItemDetails> result = picks.Count > 0 ? new List<ItemDetails>() : objMo.GetItems("",user,ref error);

            if (!string.IsNullOrEmpty(error))
            {
                logger.WriteLog($"[API Error]: {error}", 153, nameof(UserDrive));
                m_objMappingService.UpdateStatus(m_JobId, user, TypeEnum.OneDrive, StatusEnum.Failed, error);
                return;
            }

            await ProcessDriveItems(result, token, user, SaveFolder, logger);

            // A pick is one drive item (folder or file), saved under its folder path.
            foreach (Items pick in picks)
            {
                // Each pick is looked up by folderId, or by fileId when folderId is null, and
                // saved under SaveFolder joined with its folderPaths.
                List<ItemDetails> picked = objMo.GetItems(user + "/drive/items/" + (pick.folderId ?? pick.fileId), ref error);
                // A non-empty error replaces m_ItemError, and an empty one leaves it unchanged.
                m_ItemError = string.IsNullOrEmpty(error) ? m_ItemError : error;
                await ProcessDriveItems(picked, token, user, Path.Combine(SaveFolder, pick.folderPaths ?? ""), logger);
            }

            // The user is marked Stopped with "Stopped By User" if the job is Stopped. Otherwise
            // the user is Failed with the last item error, or Success with a null remark when no
            // item failed.
            bool stopped = m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopped;
            m_objMappingService.UpdateStatus(m_JobId, user, TypeEnum.OneDrive,
                stopped ? StatusEnum.Stopped : m_ItemError != null ? StatusEnum.Failed : StatusEnum.Success, stopped ? "Stopped By User" : m_ItemError);
        }
        catch (Exception ex)
        {
            logger.WriteLog($"[Exception]: {ex.Message}", 168, nameof(UserDrive));
            m_objMappingService.UpdateStatus(m_JobId, user, TypeEnum.OneDrive, StatusEnum.Failed, ex.Message);
        }
    }


    /// <summary>
    /// Walks the items depth first. A folder is created locally and its children are fetched and
    /// processed before the next sibling. A file is downloaded only when IsInDateRange accepts its
    /// last-modified time. An error on one item is logged and stored in m_ItemError, and the walk
    /// goes on with its siblings.
    /// </summary>
    public async Task ProcessDriveItems(List<ItemDetails> items, string token, string user, string localPath, LogGenerator logger)
    {
        try
        {
            foreach (var item in items)
            {
                // Checked before each item: a stop ends the walk, a pause holds it here.
                if (m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                    return;

                try
                {
                    if (!item.isFile)
                    {
                        string newFolderPath = Path.Combine(localPath, item.Name);
                        if (!Directory.Exists(newFolderPath)) Directory.CreateDirectory(newFolderPath);
                        logger.WriteLog($" Folder: {item.Name}", 194, nameof(ProcessDriveItems));
                        string error = "";

                        OneDriveOperations objMo = new OneDriveOperations(m_objTokenHandler, logger, m_CExeHandler);

                        List<ItemDetails> childItems = objMo.GetItems(item.Id,user,ref error);

                        // A failed child listing is recorded as the user's item error, but the
                        // walk still recurses with the returned list.
                        if (!string.IsNullOrEmpty(error))
                        {
                            logger.WriteLog($"[child API Error]" + error, 206, nameof(ProcessDriveItems));
                            m_ItemError = error;
                        }

                        await ProcessDriveItems(childItems, token, user, newFolderPath, logger);
                    }
                    else
                    {
                        string filePath = Path.Combine(localPath, item.Name);
                        logger.WriteLog($" File: {item.Name}", 224, nameof(ProcessDriveItems));

                        logger.WriteLog($" File: {item.Size}", 226, nameof(ProcessDriveItems));

                        // Use Size and chunked download
                        if (IsInDateRange(m_DateFilter, item.Lastupdatetime))
                            await DownloadLargeFileInChunks(token, user, item.Id, filePath, item.Size);

                    }
                }
                catch (Exception exItem)
                {
                    logger.WriteLog($"Item Error ({item.Name}): {exItem.Message}", 241, nameof(ProcessDriveItems));
                    m_ItemError = exItem.Message;
                }
            }
        }
        catch (Exception ex)
        {
            logger.WriteLog($"[Process Error]: {ex.Message}", 247, nameof(ProcessDriveItems));
        }








    }


    /// <summary>
    /// Writes the file in inclusive byte ranges of 10 MB (10485760 bytes). For a 26214400-byte file
    /// the ranges are 0–10485759, 10485760–20971519 and 20971520–26214399; start then equals
    /// fileSize and the loop ends. A fileSize of zero skips the loop and leaves an empty file.
    /// </summary>
    public async Task DownloadLargeFileInChunks(string token, string userId, string fileId, string savePath, long fileSize)
    {
        long chunkSize = 1024 * 1024 * 10; // 10MB
        long start = 0;
        string error = "";
        string dir = System.IO.Path.GetDirectoryName(savePath);
        // The target folder is created first, because FileMode.Create needs an existing directory.
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

        byte[] buffer = ArrayPool<byte>.Shared.Rent((int)chunkSize);
        FileProgressStatus progress = new FileProgressStatus
        {
            JobId = m_JobId,
            UserId = userId,
            FileId = fileId,
            FileName = Path.GetFileName(savePath),
            FileSize = fileSize.ToString(),
            SourcePath = userId,
            DestinationPath = savePath,
            Status = "Running",
            Type = "OneDrive",
            UploadedBytes = "0",
        };

        try
        {
            // FileStream with Async IO support
            using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                OneDriveOperations objMo = new OneDriveOperations(m_objTokenHandler, m_objLogger, m_CExeHandler);
                while (start < fileSize)
                {
                    long end = Math.Min(start + chunkSize - 1, fileSize - 1);
                    // Progress records the offset reached before each chunk is requested. The
                    // finally block writes the record once more with the second argument true.
                    progress.UploadedBytes = start.ToString();
                    m_objProgressService.Write(progress, false);

                    byte[] data = objMo.GetBytesFromFile(userId, fileId, fileSize, start, end, ref error);

                    // A null or empty chunk ends the download with an exception carrying
                    // GetBytesFromFile's error, and the partly written file stays on disk.
                    if (data == null || data.Length == 0)
                        throw new Exception("Download failed: " + error);

                    await fs.WriteAsync(data, 0, data.Length);

                    start = end + 1;
                }
                // If any chunk returned fewer bytes than its range, start has still moved past
                // that range, so the file comes out short and this check throws.
                if (fs.Length != fileSize)
                    throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
            }
        }
        finally
        {
            // Always return the buffer to the pool
            ArrayPool<byte>.Shared.Return(buffer);
            m_objProgressService.Write(progress, true);
        }
    }




    /// <summary>
    /// True when the date range ("dd-MM-yyyy to dd-MM-yyyy", read as the mail job reads its own,
    /// both days included) is empty or holds the modified date. A file without a date is kept.
    /// </summary>
    public static bool IsInDateRange(string dateFilter, DateTime? modified)
    {
        // Splitting on "to " leaves a trailing space on the first date, which Trim removes. A
        // filter that does not split into exactly two parts, including null or empty, turns the
        // check off.
        var parts = (dateFilter ?? "").Split(new string[] { "to " }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || modified == null)
            return true;

        DateTime start = DateTime.ParseExact(parts[0].Trim(), "dd-MM-yyyy", CultureInfo.InvariantCulture);
        // The end day is widened to its last tick, so a file modified late on that day still
        // passes. Text not in dd-MM-yyyy makes ParseExact throw, and the per-item catch in
        // ProcessDriveItems records that as an item error.
        DateTime end = DateTime.ParseExact(parts[1].Trim(), "dd-MM-yyyy", CultureInfo.InvariantCulture).AddDays(1).AddTicks(-1);
        return modified >= start && modified <= end;
    }

    /// <summary>
    /// Source app credential, copied from the job by startBackup and used by UserDrive to build its
    /// token handler.
    /// </summary>
    internal class Credentials
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }


    /// <summary>
    /// Per-user input to UserDrive. destination is the job's destination path, and Name is the
    /// subfolder created under it for that user.
    /// </summary>
    public class User
    {
        public string UserId { get; set; }

        public string Name { get; set; }

        public bool isDrive { get; set; }

        public bool isMail { get; set; }

        public string destination { get; set; }


    }

    
}
