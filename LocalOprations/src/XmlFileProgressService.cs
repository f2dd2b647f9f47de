/*
 * Tracks per-file migration progress for a job as a single XML list of FileProgressStatus entries.
 * Write and Read take the same named mutex built from the job id, so callers in the same session
 * reach the file one at a time. Write loads the whole list, adds, updates or removes one entry and
 * rewrites the file; completed files are removed, so the file holds only work still in progress.
 * Both public methods report failure through their return value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using CommonAPI;

namespace LocalOprations
{
    public class XmlFileProgressService
    {

        /// <summary>
        /// Copies MigrationStats into the string-typed progress model, turning counts into their
        /// text; for example, a Total of 2048 becomes "2048". Any exception, such as from a null
        /// stats, is logged and null is returned.
        /// </summary>
        public static FileProgressStatus InitProgressStatus(string srcUser, string jobId, MigrationStats stats,
            string srcPath, string desPath, string status, LogGenerator logger)
        {
            try
            {
                return new FileProgressStatus
                {
                    UserId = srcUser,
                    JobId = jobId,
                    FileId = stats.Id,
                    FileName = stats.Name,
                    FileSize = stats.Total.ToString(),
                    SourcePath = srcPath,
                    DestinationPath = desPath,
                    UploadedBytes = stats.Migrated.ToString(),
                    Failed = stats.Failed.ToString(), 
                    Skipped = stats.Skipped.ToString(),
                    Status =  status
                };
            } catch (Exception Ex)
            {
                logger.WriteLog($"Unable to initialize progress status model: {Ex.Message}", 41, "InitProgressStatus");
            }
            return null;
        }

        // ========================
        // WRITE / ADD / UPDATE
        // ========================
        public  string Write(FileProgressStatus status, bool isCompleted = false)
        {
            try
            {
                string path = CommonAPI.PathHelper.GetFileProgressFilePath(status.JobId);

                using (var mutex = CreateMutex(status.JobId))
                {
                    bool lockAcquired = false;

                    try
                    {
                        try
                        {
                            // After ten seconds without the lock, Write returns null and leaves
                            // the file untouched.
                            lockAcquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            // AbandonedMutexException means the previous owner ended without
                            // releasing; this thread now owns the mutex, so it goes on and
                            // releases it in finally.
                            lockAcquired = true;
                        }
                        if (!lockAcquired)
                            return null;

                        // Deserialize returns an empty list for a missing file; a file it cannot
                        // parse throws into the outer catch, so Write returns null and the file
                        // stays as it was.
                        var list = Deserialize(path) ?? new List<FileProgressStatus>();

                        // An entry is identified by FileId together with both paths, so the same
                        // file sent to two destinations has two entries.
                        var existing = list.Find(x =>
                        x.FileId == status.FileId
                        && x.SourcePath == status.SourcePath
                        && x.DestinationPath == status.DestinationPath);

                        // Completion removes the entry instead of marking it; with no match, the
                        // list is rewritten unchanged.
                        if (isCompleted)
                        {
                            // Remove completed item
                            if (existing != null)
                                list.Remove(existing);
                        }else if (existing != null)
                        {
                            // Only these four fields change; FileName, Failed, Skipped and the
                            // other fields keep the values from the first write.
                            existing.Status = status.Status;
                            existing.UploadedBytes = status.UploadedBytes;
                            existing.FileSize = status.FileSize;
                            existing.LastUpdated = DateTime.UtcNow;
                        }
                        else
                        {
                            // First time → Add (do not overwrite others)
                            status.LastUpdated = DateTime.UtcNow;
                            // The caller's object itself is stored, and its LastUpdated has just
                            // been set.
                            list.Add(status);
                        }

                        Serialize(list, path);
                        // The file path serves as the success result; null means a timeout or an
                        // error.
                        return path;
                    }
                    finally
                    {
                        if (lockAcquired)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("File Progress Write Error: " + ex.Message);
                return null;
            }
        }

        // ========================
        // READ ALL FILES
        // ========================
        public  List<FileProgressStatus> Read(string jobId)
        {
            try
            {
                string path = CommonAPI.PathHelper.GetFileProgressFilePath(jobId);

                // Checked before locking, so a job with no progress file takes no mutex.
                if (!File.Exists(path))
                    return new List<FileProgressStatus>();

                using (var mutex = CreateMutex(jobId))
                {
                    bool lockAcquired = false;

                    try
                    {
                        try
                        {
                            lockAcquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            lockAcquired = true;
                        }
                        // A timeout returns an empty list, the same result as a job with no
                        // entries.
                        if(!lockAcquired)
                            return new List<FileProgressStatus>();

                        // Parse errors thrown by Deserialize are caught below and also give an
                        // empty list.
                        return Deserialize(path);
                    }finally
                    {
                        if (lockAcquired)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("File Progress Read Error: " + ex.Message);
                return new List<FileProgressStatus>();
            }
        }


        // ========================
        // INTERNAL HELPERS
        // ========================
        private Mutex CreateMutex(string jobId)
        {
            // Write and Read both use this name, so they exclude each other; the Local prefix
            // scopes the mutex to the current session.
            string mutexName = $@"Local\FileJob_{jobId}";
            return new Mutex(false, mutexName);
        }

        private void Serialize(List<FileProgressStatus> data, string filePath)
        {
            var serializer = new XmlSerializer(typeof(List<FileProgressStatus>));

            // FileMode.Create truncates before writing, and FileShare.None blocks other opens
            // while the list is written.
            using (FileStream stream =
                new FileStream(filePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                serializer.Serialize(stream, data);
            }
        }

        private List<FileProgressStatus> Deserialize(string filePath)
        {
            // Write calls this without checking that the file exists, so the check is made here.
            if (!File.Exists(filePath))
                return new List<FileProgressStatus>();

            var serializer = new XmlSerializer(typeof(List<FileProgressStatus>));

            using (FileStream stream =
                new FileStream(filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                return (List<FileProgressStatus>)serializer.Deserialize(stream);
            }
        }

    }
}
