using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using CommonAPI;

namespace LocalOprations
{
    /// <summary>
    /// This class is used to write the users progress status details into the XML and also it will read the progress status
    /// </summary>
    public class XmlUserProgressService
    {
        /// <summary>
        /// It performs the operation to write or update the user progress status details into XML
        /// </summary>
        /// <param name="status">It is used to contains all the properties of user progress details.</param>
        /// <returns></returns>
        public string Write(UserProgressStatus status, bool isCompleted)
        {
            try
            {
                // One progress file per job holds entries for every user, and the lock below is
                // per job, so writers for different users of the same job wait for each other.
                string filePath = PathHelper.GetUserProgressFilePath(status.JobId);

                if (string.IsNullOrEmpty(filePath))
                    return null;

                using (var mutex = CreateMutex(status.JobId))
                {
                    bool lockAcquired = false;

                    try
                    {
                        try
                        {
                            // Waits up to 10 seconds; on timeout nothing is written and null is
                            // returned.
                            lockAcquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex is owned by this thread once the exception is
                            // raised, so the write goes ahead and the lock is released afterwards.
                            lockAcquired = true;
                        }

                        if (!lockAcquired)
                        {
                            return null;
                        }

                        // A missing file is treated as no progress so far; an unreadable one ends
                        // the write before anything is saved over it.
                        var userProgresses = Deserialize(filePath) ?? new List<UserProgressStatus>();

                        // An entry is identified by user, type, source and destination path;
                        // JobId is not compared, as the file is the job's own.
                        var existing = userProgresses.Find(x => x.UserId == status.UserId && x.Type == status.Type && x.SourcePath == status.SourcePath &&
                            x.DestinationPath == status.DestinationPath
                        );

                        if (isCompleted)
                        {
                            // Completion removes the entry rather than marking it, so the file
                            // only holds unfinished work.
                            if (existing != null)
                                userProgresses.Remove(existing);
                        }
                        else
                        {
                            if (existing != null)
                            {
                                // Only status and the item counts are updated; other fields of an
                                // existing entry keep their stored values.
                                existing.Status = status.Status;
                                existing.ProcessedItems = status.ProcessedItems;
                                existing.FailedItems = status.FailedItems;
                                existing.TotalItems = status.TotalItems;
                                existing.LastUpdated = DateTime.UtcNow;
                            }
                            else
                            {
                                status.LastUpdated = DateTime.UtcNow;
                                // Stores the caller's own object, so its LastUpdated is changed in
                                // place.
                                userProgresses.Add(status);
                            }
                        }

                        Serialize(userProgresses, filePath);
                        return filePath;
                    }
                    finally
                    {
                        if (lockAcquired)
                        {
                            try
                            {
                                mutex.ReleaseMutex();
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Upsert Error: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// This method is used to read user progress details.
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public List<UserProgressStatus> Read(string jobId, string userId)
        {
            try
            {
                string filePath = PathHelper.GetUserProgressFilePath(jobId);
                if (string.IsNullOrEmpty(filePath)) return new List<UserProgressStatus>();
                // The lock is only taken when the file exists; with no file an empty list is
                // returned without waiting.
                if (File.Exists(filePath))
                {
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
                                // Same handling as in Write: this thread now owns the abandoned
                                // mutex and reads normally.
                                lockAcquired = true;
                            }

                            if (!lockAcquired)
                            {
                                return new List<UserProgressStatus>();
                            }

                            return Deserialize(filePath);
                        }
                        finally
                        {
                            if (lockAcquired)
                            {
                                try
                                {
                                    mutex.ReleaseMutex();
                                }
                                catch { }
                            }
                        }
                    }
                }
                else
                {
                    return new List<UserProgressStatus>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Read Error: " + ex.Message);
                return new List<UserProgressStatus>();
            }
        }
        /// <summary>
        /// This method is used to create a mutex for the progress file of the respective job
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        private System.Threading.Mutex CreateMutex(string jobId)
        {
            try
            {
                // Built from the job id, as the file is, so all users of a job share one lock.
                string mutexName = @"Local\Job_" + jobId + "_UserProgress";
                return new System.Threading.Mutex(false, mutexName);
            }
            catch
            {
                // Unnamed fallback mutex, shared by no other process.
                return new System.Threading.Mutex(false);
            }
        }
        /// <summary>
        /// This method is used to serialize the user progress details and write to the XML for persistent storage.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="filePath"></param>
        private void Serialize(List<UserProgressStatus> data, string filePath)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(List<UserProgressStatus>));
                // FileMode.Create truncates first, so the whole list is rewritten each time.
                using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(stream, data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Serialize Error: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// This method is used to deserialize the user progress details from the parsing the XML file. It also handles the scenario where the file is not exist and then instead of returning the null it will return an empty list.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private List<UserProgressStatus> Deserialize(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return new List<UserProgressStatus>();

                var serializer = new XmlSerializer(typeof(List<UserProgressStatus>));
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // XmlSerializer for List<T> reads and writes an ArrayOf root element, so this
                    // file is not interchangeable with the collection types above.
                    return (List<UserProgressStatus>)serializer.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Deserialize Error: " + ex.Message);
                throw;
            }
        }

    }
    /// <summary>
    /// It is used to write the seclected user mapping for onedrive.
    /// </summary>
    public class XmlUserSelectiveforOneDrive
    {
        public XmlUserSelectiveforOneDrive() { }
        /// <summary>
        /// This method is used to get the file path for the user mapping file in XML.
        /// </summary>
        /// <param name="jobid"></param>
        /// <returns></returns>
        public string GetFilePath(string jobid)
        {
            return PathHelper.GetSelectiveFilePathOne(jobid);
        }
        /// <summary>
        /// This method is used to create a mutex for the respective job.
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        private System.Threading.Mutex CreateMutex(string jobId)
        {
            try
            {
                // Same name as the user mapping lock, so writes here wait on user mapping work for
                // the same job.
                string mutexName = @"Local\UserMapping_" + jobId;
                return new System.Threading.Mutex(false, mutexName);
            }
            catch
            {
                return new System.Threading.Mutex(false);
            }
        }
        /// <summary>
        /// This method is used to write the user mappings into the XML required for persistent storage.
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        public string Write(string jobid, List<Items> mapping)
        {
            try
            {
                using (var mutex = CreateMutex(jobid))
                {
                    bool lockAcquired = false;
                    try
                    {
                        lockAcquired = mutex.WaitOne(TimeSpan.FromSeconds(10));

                        if (!lockAcquired)
                        {
                            return null;
                        }
                        var collectionToSave = new MappingCollection
                        {
                            Mappings = mapping
                        };
                        Save(jobid, collectionToSave);
                        // Returns the path on success; null covers both a timeout and an
                        // exception.
                        return GetFilePath(jobid);
                    }
                    finally
                    {
                        if (lockAcquired)
                            mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// This method is used to read the user mappings for the respective job.
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public List<Items> Read(string jobId)
        {
            using (var mutex = CreateMutex(jobId))
            {
                bool lockAcquired = false;
                try
                {
                    lockAcquired = mutex.WaitOne(TimeSpan.FromSeconds(10));

                    if (!lockAcquired)
                    {
                        return new List<CommonAPI.Items>();
                    }

                    var loadedCollection = Load(jobId);

                    // A missing or unreadable file gives a new MappingCollection, whose Mappings
                    // is returned as is.
                    return loadedCollection.Mappings;
                }
                finally
                {
                    if (lockAcquired)
                        mutex.ReleaseMutex();
                }
            }
        }
        /// <summary>
        /// Used for reading the user mappings for the respective job.
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        private MappingCollection Load(string jobId)
        {
            try
            {
                string filePath = GetFilePath(jobId);

                if (!File.Exists(filePath))
                    return new MappingCollection();

                XmlSerializer serializer =
                    new XmlSerializer(typeof(MappingCollection));

                using (StreamReader reader = new StreamReader(filePath))
                {
                    return (MappingCollection)
                        serializer.Deserialize(reader);
                }
            }
            catch
            {
                return new MappingCollection();
            }
        }
        /// <summary>
        /// Used for writing the user mapping to XML file.
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="collection"></param>
        public void Save(string jobid, MappingCollection collection)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MappingCollection));
                using (StreamWriter writer =
                    new StreamWriter(GetFilePath(jobid)))
                {
                    serializer.Serialize(writer, collection);
                }
            }
            catch (Exception ex)
            {
                // Passed on, so Write returns null rather than the path.
                throw;
            }
        }
    }
    /// <summary>
    /// Used for writing seclected user mappings into XML file
    /// </summary>
    public class XmlUserSelectiveMapping
    {
        public XmlUserSelectiveMapping() { }
        /// <summary>
        /// Retruns files path of selective user mappings
        /// </summary>
        /// <param name="jobid"></param>
        /// <returns></returns>
        public string GetFilePath(string jobid)
        {
            // Uses a different file from XmlUserSelectiveforOneDrive but the same lock name for
            // the same job.
            return PathHelper.GetSelectiveFilePath(jobid);

        }
        /// <summary>
        /// This method is used to create a mutex for the respective job.
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        private System.Threading.Mutex CreateMutex(string jobId)
        {
            try
            {
                string mutexName = @"Local\UserMapping_" + jobId;
                return new System.Threading.Mutex(false, mutexName);
            }
            catch
            {
                return new System.Threading.Mutex(false);
            }
        }
        /// <summary>
        /// It is used to write the seclected user mappings into XML file.
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        public string Write(string jobid, List<Items> mapping)
        {
            try
            {
                using (var mutex = CreateMutex(jobid))
                {
                    bool lockAcquired = false;
                    try
                    {
                        lockAcquired = mutex.WaitOne(TimeSpan.FromSeconds(10));

                        if (!lockAcquired)
                        {
                            return null;
                        }
                        var collectionToSave = new MappingCollection
                        {
                            Mappings = mapping
                        };
                        Save(jobid, collectionToSave);
                        return GetFilePath(jobid);
                    }
                    finally
                    {
                        if (lockAcquired)
                            mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// It is used to read the seclected user mappings for the respective job.
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public List<Items> Read(string jobId)
        {
            using (var mutex = CreateMutex(jobId))
            {
                bool lockAcquired = false;
                try
                {
                    lockAcquired = mutex.WaitOne(TimeSpan.FromSeconds(10));

                    if (!lockAcquired)
                    {
                        return new List<Items>();
                    }

                    var loadedCollection = Load(jobId);

                    return loadedCollection.Mappings;
                }
                finally
                {
                    if (lockAcquired)
                        mutex.ReleaseMutex();
                }
            }
        }
        /// <summary>
        /// Used for reading the user mapping from XML file.
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        private MappingCollection Load(string jobId)
        {
            try
            {
                string filePath = GetFilePath(jobId);

                if (!File.Exists(filePath))
                    return new MappingCollection();

                XmlSerializer serializer =
                    new XmlSerializer(typeof(MappingCollection));

                using (StreamReader reader = new StreamReader(filePath))
                {
                    return (MappingCollection)
                        serializer.Deserialize(reader);
                }
            }
            catch
            {
                return new MappingCollection();
            }
        }
        /// <summary>
        /// It is used for writing the seclected user mapping into XML file.
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="collection"></param>
        public void Save(string jobid, MappingCollection collection)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MappingCollection));
                using (StreamWriter writer =
                    new StreamWriter(GetFilePath(jobid)))
                {
                    serializer.Serialize(writer, collection);
                }
            }
            catch (Exception ex)
            {
                // Passed on, so Write returns null rather than the path.
                throw;
            }
        }

    }
}
