using System;
using System.Collections.Generic;

namespace CommonAPI
{
    /// <summary>
    /// A Microsoft 365 account: the app registration of a tenant. String values may hold
    /// encrypted text while stored.
    /// </summary>
    [Serializable]
    public class Credential
    {
        public string Id { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>The tenant's default domain, the name shown for the account.</summary>
        public string Domain { get; set; }
    }

    /// <summary>
    /// One mapped mailbox, OneDrive or site, or one selected folder of it, with its status.
    /// </summary>
    [Serializable]
    public class Items
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>The name of a TypeEnum value.</summary>
        public string Type { get; set; }
        public StatusEnum Status { get; set; }
        public string Remark { get; set; }
        public bool isSelected { get; set; }
        public bool IsFile { get; set; }
        /// <summary>Null or "//" for the whole user or site, else the selected folder.</summary>
        public string Paths { get; set; }
        public string folderId { get; set; }
        public string driveId { get; set; }
        public string fileId { get; set; }
        public string folderPaths { get; set; }
        public string parentPath { get; set; }
        public Type ExchangeType { get; set; }
    }

    /// <summary>
    /// A backup job as the wizard saves it and the backend runs it.
    /// </summary>
    [Serializable]
    public class Job
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SessionId { get; set; }
        public Credential SourceCredential { get; set; }
        public string DestinationPath { get; set; }
        /// <summary>".pst", ".msg", ".eml" or ".pdf"; empty means ".pst".</summary>
        public string BackupFormat { get; set; }
        public string ScheduleStatus { get; set; }
        public bool Hir { get; set; }
        public List<Items> MailBoxUsersList { get; set; }
        public List<Items> OneDriveUsersList { get; set; }
        public List<Items> SitesList { get; set; }
        public List<Items> MailBoxSelect { get; set; }
        public List<Items> OneDriveSelect { get; set; }
        public List<Items> SiteListSelect { get; set; }
        public bool MailselectiveBackup { get; set; }
        public bool OneDriveBackupBool { get; set; }
        public bool SharePointBool { get; set; }
        /// <summary>"dd-MM-yyyy to dd-MM-yyyy", or empty for no date range.</summary>
        public string dateFilterMail { get; set; }
        public string dateFilterOneDrive { get; set; }
        public string dateFilterSharepoint { get; set; }
        public bool incrementalMigration { get; set; }
        public bool incrementalOndrive { get; set; }
        public bool incrementalSharePoint { get; set; }
        public bool isMailBoxSelected { get; set; }
        public bool isDriveSelected { get; set; }
        public bool isOneDriveSelected { get; set; }
        public bool isSitesSelected { get; set; }
        public bool isEmailSelected { get; set; }
        public bool isContactsSelected { get; set; }
        public bool isCalendarSelected { get; set; }
        public bool isTasksSelected { get; set; }
    }

    /// <summary>
    /// Progress of one item of a job; the numbers are kept as text.
    /// </summary>
    [Serializable]
    public class FileProgressStatus
    {
        public string JobId { get; set; }
        public string UserId { get; set; }
        public string FileId { get; set; }
        public string FileName { get; set; }
        public string FileSize { get; set; }
        public string UploadedBytes { get; set; }
        public string Failed { get; set; }
        public string Skipped { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public string Remark { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// The state that the monitor asks of a running job (pause, resume, stop).
    /// </summary>
    [Serializable]
    public class ExecutionStatus
    {
        public string JobId { get; set; }
        public StatusEnum Status { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// One run of a job; times in UTC.
    /// </summary>
    [Serializable]
    public class SessionInfo
    {
        public string SessionId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Status { get; set; }
    }

    [Serializable]
    public class UserProgressStatus
    {
        public string JobId { get; set; }
        public string UserId { get; set; }
        public string Type { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string Status { get; set; }
        public int TotalItems { get; set; }
        public int ProcessedItems { get; set; }
        public int FailedItems { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class MigrationStats
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long Total { get; set; }
        public long Migrated { get; set; }
        public long Failed { get; set; }
        public long Skipped { get; set; }
    }

    /// <summary>
    /// One permission of a drive item.
    /// </summary>
    public class PermissionModel
    {
        public string Id { get; set; }
        public List<string> Roles { get; set; }
        /// <summary>The grantee's e-mail address.</summary>
        public string UserId { get; set; }
        public bool IsInherited { get; set; }
    }
}
