using CommonAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace LocalOprations
{
    [Serializable]
    [XmlRoot("MigrationDetails")]
    public class MigrationHistoryCollection
    {
        [XmlElement("MigrationDetail")]
        public List<FileProgressStatus> Items { get; set; }
            = new List<FileProgressStatus>();
    }

    public class MigrationHistoryService
    {
        private readonly string _baseFilePath;
        private readonly string _directory;
        private readonly Mutex _mutex;

        /// <summary>
        /// Cap per history file: 10 * 1024 * 1024 = 10,485,760 bytes.
        /// </summary>
        private const long MaxFileSize = 10 * 1024 * 1024;

        public MigrationHistoryService(string jobId, string sessionId, TypeEnum type, string userId = "")
        {
            _directory = PathHelper.GetMigrationDetailsDirectoryPath(jobId, sessionId, type, userId);
            // The mutex name is derived from the directory, so every process handling the same
            // job, session, type and user shares one lock; path separators are replaced because
            // they are not allowed after the Global\ prefix.
            string mutexName = $@"Global\MigrationHistory_{_directory.Replace("\\", "_").Replace("/", "_")}";
            _mutex = new Mutex(false, mutexName);
        }
            
        private MigrationHistoryCollection Load(string path)
        {
            if (!File.Exists(path))
                return new MigrationHistoryCollection();

            try
            {
                var serializer = new XmlSerializer(typeof(MigrationHistoryCollection));
                using var stream = new FileStream(
                    LongPathHandler.EnsureLongPath(path),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                // A read or parse failure is passed on: GetAll skips that file, and Add does not
                // save over it.
                return (MigrationHistoryCollection)serializer.Deserialize(stream);
            }
            catch
            {
                throw;
            }
        }

        private void Save(string path, MigrationHistoryCollection data)
        {
            var serializer = new XmlSerializer(typeof(MigrationHistoryCollection));
            // FileShare.None keeps readers out while the file is being rewritten.
            using var stream = new FileStream(LongPathHandler.EnsureLongPath(path),
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None);

            serializer.Serialize(stream, data);
        }

        public void Add(FileProgressStatus item)
        {
            try
            {
                ExecuteWithMutex(() =>
                {
                    // Always compute the next available sequence file under the mutex so that
                    // concurrent calls from other processes (or after a file fills up) each
                    // pick up the correct target.
                    string currentFile = PathHelper.GetNextSequenceFilePath(_directory, MaxFileSize);
                    var data = Load(currentFile);
                    data.Items.Add(item);
                    // Only the current sequence file is rewritten; earlier full files are left
                    // untouched.
                    Save(currentFile, data);
                });
            }
            catch (Exception)
            {
            }
        }

        public List<FileProgressStatus> GetAll()
        {
            try
            {
                return ExecuteWithMutex(() =>
                {
                    var result = new List<FileProgressStatus>();
                    var files = PathHelper.GetAllXmlFiles(_directory);
                    // Files are read one by one and merged into one list; the result order follows
                    // what GetAllXmlFiles returns.
                    foreach (var file in files)
                    {
                        try
                        {
                            var data = Load(file);
                            result.AddRange(data.Items);
                        }
                        catch (Exception) { }
                    }
                    return result;
                });
            }
            catch (Exception)
            { 
                return new List<FileProgressStatus>();
            }
        }

        public List<FileProgressStatus> GetByStatus(string status)
        {
            try
            {
                return ExecuteWithMutex(() =>
                {
                    // GetAll takes the same mutex again from inside this lock; a Mutex is
                    // re-entrant for the owning thread, so this does not deadlock.
                    return GetAll().Where(x => x.Status == status).ToList();
                });
            }
            catch (Exception)
            {
                return null;
            }
        }
        private void ExecuteWithMutex(Action action)
        {
            try
            {
                _mutex.WaitOne();
                action();
            }
            catch (Exception) { }
            finally
            {
                // Runs even when WaitOne threw, so ReleaseMutex can throw here from the finally
                // block.
                _mutex.ReleaseMutex();
            }
        }
        private T ExecuteWithMutex<T>(Func<T> func)
        {
            try
            {
                _mutex.WaitOne();
                return func();
            }
            catch(AbandonedMutexException)
            {
                // An abandoned mutex is owned by this thread once the exception is raised, so the
                // function, not yet run, runs once under the lock. Any other failure goes to the
                // caller, which catches it.
                return func();
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }
    }
}
