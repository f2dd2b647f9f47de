using CommonAPI;
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace LocalOprations
{
    /// <summary>
    /// XML-based storage of job execution status.
    /// Each job has its own .xml file stored in the job's config directory.
    /// Thread-safe with mutex-based job-level locking.
    /// </summary>
    public class XmlExecutionStatusService
    {
        /// <summary>
        /// Saves or updates execution status for a job to XML.
        /// </summary>
        public string Save(string jobId, ExecutionStatus status)
        {
            // Returns the file path on success and null when there is no path or the lock times
            // out. On an exception it returns an error message string, so a non-null result does
            // not always mean success.
            string filePath = null;
            try
            {
                 filePath = PathHelper.GetExecutionStatusFilePath(jobId);
                if (string.IsNullOrEmpty(filePath))
                    return null ;

                // Named mutex per job. The Local\ prefix shares it between processes in the same
                // session, so status writers in different processes are serialized.
                using (Mutex mutex = CreateMutex(jobId))
                {
                    bool gotLock = false;
                    try
                    {
                        try
                        {
                            // Waits up to ten seconds so a stuck holder cannot block saving
                            // forever.
                            gotLock = mutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            // An owner that ended without releasing still hands over ownership,
                            // but the file may have been left half-written.
                            gotLock = true; // mutex ownership acquired after abandonment
                        }

                        if (!gotLock)
                            return null; // could not acquire lock within timeout

                        // Ensure jobId and LastUpdated are set
                        status.JobId = jobId;
                        status.LastUpdated = DateTime.UtcNow;

                        Serialize(status, filePath);
                        return filePath;
                    }
                    finally
                    {
                        // Releases only when the lock is held. ReleaseMutex on a mutex that is not
                        // owned would throw.
                        if (gotLock)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return $"Error saving execution status for job {jobId}: {ex.Message}";
            }
        }
        /// <summary>
        /// Reads execution status from XML for a specific job.
        /// Returns null if file doesn't exist or is corrupted.
        /// </summary>
        public CommonAPI.ExecutionStatus Read(string jobId)
        {
            // Returns null for a missing path, a missing file or any error, including a corrupt
            // file.
            try
            {
                string filePath = PathHelper.GetExecutionStatusFilePath(jobId);
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return null;

                using (Mutex mutex = CreateMutex(jobId))
                {
                    bool gotLock = false;
                    try
                    {
                        try
                        {
                            // Waits without a timeout, unlike Save and Update. A holder that never
                            // releases blocks this call indefinitely.
                            gotLock = mutex.WaitOne();
                        }
                        catch (AbandonedMutexException)
                        {
                            gotLock = true; // mutex ownership acquired after abandonment
                        }

                        // The return value is computed before finally releases the mutex, so the
                        // file is read while the lock is held.
                        return Deserialize(filePath);
                    }
                    finally
                    {
                        if (gotLock)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Updates only the execution status (Running, Completed, Error, Paused, Cancelled).
        /// More efficient than full Save when you only need to update status.
        /// </summary>
        public void Update(string jobId, CommonAPI.ExecutionStatus status)
        {
            try
            {
                string filePath = PathHelper.GetExecutionStatusFilePath(jobId);
                if (string.IsNullOrEmpty(filePath))
                    return ;

                using (Mutex mutex = CreateMutex(jobId))
                {
                    bool gotLock = false;
                    try
                    {
                        try
                        {
                            gotLock = mutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            gotLock = true; // mutex ownership acquired after abandonment
                        }

                        if (!gotLock)
                            return;;

                        // Read existing data
                        var existing = Read(jobId);
                        if (existing == null)
                        {
                            // If file doesn't exist, create new one with status
                            Save(jobId, status);
                            return;
                        }

                            // Update only the status
                            existing.Status = status.Status;

                        existing.LastUpdated = DateTime.UtcNow;
                        Serialize(existing, filePath);
                    }
                    finally
                    {
                        if (gotLock)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a job-specific mutex for thread synchronization.
        /// </summary>
        private Mutex CreateMutex(string jobId)
        {
            try
            {
                // Job ids sharing this name also share the lock, which is separate from the one
                // used by XmlFileProgressService.
                string mutexName = $@"Local\Job_{jobId}_ExecutionStatus";
                return new Mutex(false, mutexName);
            }
            catch
            {
                // If the named mutex cannot be created, an unnamed one is used, and it locks
                // nothing across instances.
                return new Mutex(false);
            }
        }

        /// <summary>
        /// Serializes ExecutionStatus to XML file.
        /// </summary>
        private void Serialize(CommonAPI.ExecutionStatus status, string filePath)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(CommonAPI.ExecutionStatus));
                // StreamWriter with a path truncates the file, and the default encoding is UTF-8.
                using (var writer = new StreamWriter(filePath))
                {
                    serializer.Serialize(writer, status);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deserializes ExecutionStatus from XML file.
        /// Returns null on any error.
        /// </summary>
        private CommonAPI.ExecutionStatus Deserialize(string filePath)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(CommonAPI.ExecutionStatus));
                using (var reader = new StreamReader(filePath))
                {
                    return (CommonAPI.ExecutionStatus)serializer.Deserialize(reader);
                }
            }
            catch
            {
                return null;
            }
        }
    }




}
