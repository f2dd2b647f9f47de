using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CommonAPI;

namespace LocalOprations
{
    /// <summary>
    /// This class is used forr reading and populating the user mapping. It actually read the user mapping files from specified path
    /// and return the User Mapping Collection.
    /// </summary>
    public class XmlUserMappingService
    {
        private string GetFilePath(string jobId)
        {
            return PathHelper.GetUserMappingFilePath(jobId);
        }
        private System.Threading.Mutex CreateMutex(string jobId)
        {
            try
            {
                // The Local\ prefix limits this lock to the current session; the same name is used
                // by both selective-mapping writers, so all three classes block each other for the
                // same job.
                string mutexName = @"Local\UserMapping_" + jobId;
                return new System.Threading.Mutex(false, mutexName);
            }
            catch
            {
                // Falls back to an unnamed mutex, which locks nothing across processes.
                return new System.Threading.Mutex(false);
            }
        }
        /// <summary>
        /// For writing into the user mapping file for a particular job.
        /// </summary>
        /// <param name="jobId">It is unique identifier for a job.</param>
        /// <param name="mapping">It is used for populating the user mapping.</param>
        /// <returns></returns>
        public string Write(string jobId, List<Items> mapping)
        {
            try
            {
                using (var mutex = CreateMutex(jobId))
                {
                    bool lockAcquired = false;
                    try
                    {
                        // Waits at most 10 seconds; on timeout the write is skipped and null is
                        // returned.
                        lockAcquired = mutex.WaitOne(TimeSpan.FromSeconds(10));

                        if (!lockAcquired)
                        {
                            return null;
                        }
                        // Replaces the whole file contents with the given list rather than
                        // merging.
                        var collectionToSave = new MappingCollection
                        {
                            Mappings = mapping
                        };
                        Save(jobId, collectionToSave);
                        return GetFilePath(jobId);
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
                // Failures return a message string in place of a path, so callers must tell the
                // two apart.
                return "Error: " + ex.Message;
            }
        }
        /// <summary>
        /// Used for reading the user mapping for a particular job.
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
                        // A timeout returns an empty list, the same as a missing file.
                        return new List<Items>();
                    }

                    var loadedCollection = Load(jobId);

                    return loadedCollection?.Mappings ?? new List<Items>();
                }
                finally
                {
                    if (lockAcquired)
                        mutex.ReleaseMutex();
                }
            }
        }
        /// <summary>
        /// Used for updating the status and remark for a particular user in the user mapping file.
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="sourceUserId"></param>
        /// <param name="type"></param>
        /// <param name="newStatus"></param>
        /// <param name="Remark"></param>
        public void UpdateStatus(string jobId, string sourceUserId, CommonAPI.TypeEnum type, CommonAPI.StatusEnum newStatus, string Remark = null)
        {
            try
            {
                using (var mutex = CreateMutex(jobId))
                {
                    bool lockAcquired = false;
                    try
                    {
                        lockAcquired = mutex.WaitOne(TimeSpan.FromSeconds(10));

                        if (!lockAcquired)
                        {
                            // Timed out waiting — return without modifying status
                            return;
                        }

                        // Load latest data; a file that cannot be read is left as it is
                        var collection = Load(jobId);
                        if (collection == null)
                            return;

                        // Find target mapping
                        var target = collection.Mappings
                            .FirstOrDefault(x => x.Id == sourceUserId && x.Type == type.ToString());

                        // Update status
                        if (target != null)
                        {
                            target.Status = newStatus;
                            target.Remark = Remark;
                        }

                        // Save back to file
                        Save(jobId, collection);
                    }
                    finally
                    {
                        if (lockAcquired)
                            mutex.ReleaseMutex();
                    }
                }
            }
            catch
            {
            }
        }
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
                // Null, not an empty collection, so UpdateStatus does not save over the file.
                return null;
            }
        }
        private void Save(string jobId, MappingCollection collection)
        {
            try
            {
                XmlSerializer serializer =
                    new XmlSerializer(typeof(MappingCollection));

                // StreamWriter truncates the file first; a failure during serialize can leave it
                // partial.
                using (StreamWriter writer =
                    new StreamWriter(GetFilePath(jobId)))
                {
                    serializer.Serialize(writer, collection);
                }
            }
            catch
            {
                // Passed on, so Write returns its error text rather than the path.
                throw;
            }
        }
    }
}
