using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace LocalOprations
{
    /// <summary>
    /// The last run of one job, as the backend reports it at start and at end.
    /// </summary>
    [Serializable]
    public class RecentJobData
    {
        public string jobGuid { get; set; }
        public string JobName { get; set; }
        /// <summary>"Active" while the job runs, "Inactive" after it.</summary>
        public string Status { get; set; }
        public string LastRun { get; set; }
    }

    /// <summary>
    /// Keeps one entry per job in "RecentJobs.xml" under "config" beside the application.
    /// </summary>
    public class RecentJobsOperations
    {
        private static string FilePath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "RecentJobs.xml");

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<RecentJobData>));

        /// <summary>
        /// Replaces the entry of the job, or adds it. Failures are swallowed: the run goes on.
        /// </summary>
        public void UpdateJobData(RecentJobData data)
        {
            UnderLock(list =>
            {
                list.RemoveAll(x => x.jobGuid == data.jobGuid);
                list.Add(data);

                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                using (var stream = new FileStream(FilePath, FileMode.Create))
                    Serializer.Serialize(stream, list);
                return true;
            }, false);
        }

        /// <summary>
        /// The entries of every job that has run, the one updated last first; none when the file
        /// is missing or cannot be read.
        /// </summary>
        public List<RecentJobData> GetJobData()
        {
            return UnderLock(list => Enumerable.Reverse(list).ToList(), new List<RecentJobData>());
        }

        /// <summary>
        /// Reads the entries under the machine-wide lock of the file and hands them to use; the
        /// fallback when the lock is not had within 10 seconds or anything fails.
        /// </summary>
        private static T UnderLock<T>(Func<List<RecentJobData>, T> use, T fallback)
        {
            try
            {
                using (var mutex = new System.Threading.Mutex(false, @"Local\RecentJobs"))
                {
                    if (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
                        return fallback;
                    try
                    {
                        var list = new List<RecentJobData>();
                        if (File.Exists(FilePath))
                        {
                            using (var stream = File.OpenRead(FilePath))
                                list = (List<RecentJobData>)Serializer.Deserialize(stream);
                        }
                        return use(list);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }

    /// <summary>
    /// Keeps one number for the dashboard in "JobsOverview.txt" under "config" beside the
    /// application.
    /// </summary>
    public class JobsOverviewOperations
    {
        public void SaveIntValue(int value)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "JobsOverview.txt"), value.ToString());
        }
    }
}
