using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using CommonAPI;
namespace LocalOprations
{  /// <summary>
   /// This serves as the holder for a collection of Jobs.
   /// </summary>
    [XmlRoot("Jobs")]
    public class JobCollection
    {
        /// <summary>
        /// Returns the list of Jobs currently being held. This holds every Job not just the ones for the current source type.
        /// </summary>
        [XmlElement("Job")]
        public List<CommonAPI.Job> Jobs { get; set; } = new List<CommonAPI.Job>();
    }
    /// <summary>
    /// It takes care of storing and managing long term job data in an XML file. It abstracts the file path resolution and in memory object handling.
    /// </summary>
    public class XmlJobStorageService
    {
        /// <summary>
        /// Stays null when path lookup failed; every public method checks for that and then does
        /// nothing or returns an empty result.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// Constructs the persistence layer for jobs using XML.
        /// </summary>
        public XmlJobStorageService()
        {
            try
            {
                _filePath = PathHelper.GetJobFilePath();

            }
            catch (Exception BaseException)
            {
                Console.WriteLine("Constructor Error: " + BaseException.Message);
                _filePath = null;
            }
        }
        /// <summary>
        /// Appends a single Job to the job data file.
        /// </summary>
        /// <param name="jobObj">The Job to persist.</param>
        public void SaveJob(Job jobObj)
        {
            try
            {
                if (_filePath == null || jobObj == null)
                    return;

                // The whole file is read and rewritten on each save, so saving is a
                // read-modify-write with no lock around it; two writers at once can lose one job.
                var collection = LoadCollection();

                // Copies only the listed fields into a fresh Job, so any Job property not named
                // here is not persisted.
                var job = new Job
                {
                    Id = jobObj.Id,
                    Name = jobObj.Name,
                    SharePointBool = jobObj.SharePointBool,
                    OneDriveBackupBool = jobObj.OneDriveBackupBool,
                    isDriveSelected = jobObj.isDriveSelected,
                    isSitesSelected = jobObj.isSitesSelected,
                    isMailBoxSelected = jobObj.isMailBoxSelected,
                    isCalendarSelected = jobObj.isCalendarSelected,
                    MailselectiveBackup = jobObj.MailselectiveBackup,
                    isEmailSelected = jobObj.isEmailSelected,
                    isTasksSelected = jobObj.isTasksSelected,
                    dateFilterMail = jobObj.dateFilterMail,
                    incrementalMigration = jobObj.incrementalMigration,
                    incrementalOndrive = jobObj.incrementalOndrive,
                    incrementalSharePoint = jobObj.incrementalSharePoint,
                    Hir = jobObj.Hir,
                    dateFilterOneDrive = jobObj.dateFilterOneDrive,
                    dateFilterSharepoint = jobObj.dateFilterSharepoint,
                    isContactsSelected = jobObj.isContactsSelected,
                    DestinationPath = jobObj.DestinationPath,
                    BackupFormat = jobObj.BackupFormat,
                };

                // No check for an existing Id, so saving the same job twice stores two entries.
                collection.Jobs.Add(job);

                SaveCollection(collection);
            }
            catch (Exception BaseException)
            {
                Console.WriteLine("Error saving job: " + BaseException.Message);
            }
        }
        /// <summary>
        /// Returns a list of all available Jobs persisted on the file.
        /// </summary>
        /// <returns></returns>
        public List<Job> GetJobs()
        {
            try
            {
                if (_filePath == null)
                {
                    return new List<Job>();
                }
                var collection = LoadCollection();
                // Guards against a deserialized collection with no Job elements leaving Jobs null.
                return collection?.Jobs ?? new List<Job>();
            }
            catch (Exception BaseException)
            {
                Console.WriteLine("Error retrieving jobs: " + BaseException.Message);
                return new List<Job>();
            }
        }
        /// <summary>
        /// Loads the list of Jobs from the file and returns a Job collection. If the file does not exist, it creates a new list. This method is used to retrieve the job data from the file.
        /// </summary>
        /// <returns></returns>
        private JobCollection LoadCollection()
        {
            try
            {
                // A missing file counts as an empty collection, so the first save creates the
                // file.
                if (string.IsNullOrEmpty(_filePath) ||
                    !File.Exists(_filePath))
                {
                    return new JobCollection();
                }

                XmlSerializer serializer = new XmlSerializer(typeof(JobCollection));

                using (StreamReader reader = new StreamReader(_filePath))
                {
                    return (JobCollection)serializer.Deserialize(reader);
                }
            }
            catch (Exception BaseException)
            {
                Console.WriteLine("LoadCollection Error: " + BaseException.Message);
                // An unreadable or malformed file is passed on, not taken for an empty one, so
                // SaveJob and Remove do not overwrite it; the reads return no jobs.
                throw;
            }
        }
        /// <summary>
        /// This method is used to remove a job from the persisted job file.
        /// </summary>
        /// <param name="JobId"></param>
        public void Remove(string JobId)
        {
            try
            {
                if (_filePath == null || JobId == null)
                    return;

                var collection = LoadCollection();
                // Find returns null when no job matches; List.Remove(null) then removes nothing
                // and the file is rewritten unchanged.
                var job = collection.Jobs.Find(x => x.Id == JobId);
                collection.Jobs.Remove(job);

                SaveCollection(collection);
            }
            catch (Exception BaseException)
            {
                Console.WriteLine("Error saving job: " + BaseException.Message);
            }
        }
        /// <summary>
        /// Serializes the provided job collection and saves to the file.
        /// </summary>
        /// <param name="collection">The data to save to the file.</param>
        private void SaveCollection(JobCollection collection)
        {
            try
            {
                if (string.IsNullOrEmpty(_filePath))
                    return;

                XmlSerializer serializer =
                    new XmlSerializer(typeof(JobCollection));

                // StreamWriter truncates the existing file before writing, so a failure
                // mid-serialize leaves a partial file.
                using (StreamWriter writer =
                    new StreamWriter(_filePath))
                {
                    serializer.Serialize(writer, collection);
                }
            }
            catch (Exception BaseException)
            {
                Console.WriteLine("SaveCollection Error: " + BaseException.Message);
            }
        }
        /// <summary>
        /// Retrieves a job from the file by job id.
        /// </summary>
        /// <param name="JobId"></param>
        /// <returns></returns>
        public Job GetJob(string JobId)
        {
            Job job = null;
            try
            {
                if (_filePath == null)
                {
                    return job;
                }
                var collection = LoadCollection();
                if (collection != null)
                {
                    // ElementAt(0) throws when no job has this Id; the empty catch turns that into
                    // a null return.
                    job = collection.Jobs.Where(p => p.Id == JobId).ElementAt(0);
                }

            }
            catch (Exception BaseException)
            {
            }
            return job;
        }
    }
}
