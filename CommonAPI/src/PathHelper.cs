using System;
using System.IO;
using System.Linq;

namespace CommonAPI
{
    /// <summary>
    /// Every file and folder that the services keep, under the application folder: one
    /// "config" folder with a folder per job (as MailboxOptionsManager keeps it). Each method
    /// creates the folder that its result lives in, as callers open the file directly.
    /// </summary>
    public static class PathHelper
    {
        private static string ConfigFolder =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");

        /// <summary>
        /// Trial values are kept per user of the machine, outside the application folder.
        /// </summary>
        private static string TrialFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Office365Backup");

        private static string InFolder(string folder, string fileName)
        {
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        private static string JobFolder(string jobId) =>
            Path.Combine(ConfigFolder, $"job_{jobId}");

        private static string JobFile(string jobId, string fileName) =>
            string.IsNullOrEmpty(jobId) ? null : InFolder(JobFolder(jobId), fileName);

        /// <summary>The one file that holds all jobs.</summary>
        public static string GetJobFilePath() => InFolder(ConfigFolder, "Jobs.xml");

        public static string GetCredFilePath(string jobId) => JobFile(jobId, "Credentials.xml");

        public static string GetUserMappingFilePath(string jobId) => JobFile(jobId, "UserMapping.xml");

        /// <summary>Selective mailbox items.</summary>
        public static string GetSelectiveFilePath(string jobId) => JobFile(jobId, "SelectiveMapping.xml");

        /// <summary>Selective OneDrive and SharePoint items.</summary>
        public static string GetSelectiveFilePathOne(string jobId) => JobFile(jobId, "SelectiveMappingOne.xml");

        public static string GetEntireUsersMappingPath(string jobId) => JobFile(jobId, "EntireUsersMapping.json");

        public static string GetExecutionStatusFilePath(string jobId) => JobFile(jobId, "ExecutionStatus.xml");

        public static string GetFileProgressFilePath(string jobId) => JobFile(jobId, "FileProgress.xml");

        public static string GetUserProgressFilePath(string jobId) => JobFile(jobId, "UserProgress.xml");

        public static string GetSessionsListFilePath(string jobId) => JobFile(jobId, "Sessions.xml");

        /// <summary>The copy of the user mapping taken when a session ends.</summary>
        public static string GetUserItemDirPathForSession(string jobId, string sessionId) =>
            InFolder(Path.Combine(JobFolder(jobId), "Sessions", sessionId ?? ""), "UserMapping.xml");

        /// <summary>The folder of the history files of one session, kind and user.</summary>
        public static string GetMigrationDetailsDirectoryPath(string jobId, string sessionId, TypeEnum type, string userId)
        {
            string path = Path.Combine(JobFolder(jobId), "Sessions", sessionId ?? "", "History", type.ToString(),
                string.IsNullOrEmpty(userId) ? "all" : userId);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The newest sequence file while it is under maxFileSize, else the next number. Names are
        /// zero-padded so that their ordinal order is the sequence order.
        /// </summary>
        public static string GetNextSequenceFilePath(string directory, long maxFileSize)
        {
            string[] files = GetAllXmlFiles(directory);

            if (files.Length > 0 && new FileInfo(files[^1]).Length < maxFileSize)
                return files[^1];

            int next = files.Length == 0 ? 1 : int.Parse(Path.GetFileNameWithoutExtension(files[^1])) + 1;
            return InFolder(directory, $"{next:D6}.xml");
        }

        /// <summary>All sequence files of a folder in sequence order; none when it is missing.</summary>
        public static string[] GetAllXmlFiles(string directory)
        {
            if (!Directory.Exists(directory))
                return Array.Empty<string>();

            return Directory.GetFiles(directory, "*.xml").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        /// <summary>The saved accounts of one role.</summary>
        public static string GetO365CredFactoryPath(EnumDomainRole role) => InFolder(ConfigFolder, $"Credentials_{role}.xml");

        public static string GetO365CredFactoryPathHistory(EnumDomainRole role) => InFolder(ConfigFolder, $"CredentialsHistory_{role}.xml");

        public static string GetSOPath(string folderName, string fileName) => InFolder(Path.Combine(TrialFolder, folderName), fileName);

        public static string GetDemoFileCount() => InFolder(TrialFolder, "DFC.txt");

        /// <summary>The backend program, installed beside this one.</summary>
        public static string GetBackendExePath() =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, OperatingSystem.IsWindows() ? "Backend.exe" : "Backend");
    }

    public static class LongPathHandler
    {
        /// <summary>
        /// Prefixes a full Windows path so that it may pass the 260 character limit; other paths
        /// and paths that carry the prefix already come back as they are.
        /// </summary>
        public static string EnsureLongPath(string path)
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path) || path.StartsWith(@"\\?\") || !Path.IsPathRooted(path))
                return path;

            return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
        }
    }
}
