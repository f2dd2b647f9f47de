/*
 * Command-line entry point that runs one saved job, taking the job id as the first argument. Main
 * reads the job's source credential and splits its user mapping into SharePoint, OneDrive and mail
 * lists. It gathers entries from two selective stores into separate select lists and sets every
 * mapped item's status to Failed. It then loads the saved job, copies its settings and those lists
 * into a new Job, and runs a Migration on it with a logger tied to the job id.
 */
using System;
using System.Collections.Generic;
using LocalOprations;
using CommonAPI;

namespace Backend
{
    class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("JobId argument is missing.");
                return;
            }
            string logDestinationPath = "main_TempLog";

            string JobId = args[0];
            XmlJobCredentialStorageService objReadCredentialStorage = new XmlJobCredentialStorageService();
            XmlUserMappingService userMappingServiceObj = new XmlUserMappingService();


            // Only a source credential is set on the job built below; no destination credential is
            // assigned.
            Credential sourceCred = objReadCredentialStorage.GetCredentials(JobId);
           



            XmlUserMappingService objMappingService = new XmlUserMappingService();
            var data = userMappingServiceObj.Read(JobId);

            List<Items> MailBoxUsersListObj = new List<Items>();
            List<Items> OneDriveUsersListObj = new List<Items>();
            List<Items> SitesListObj = new List<Items>();

            // Matching is exact and case-sensitive against the enum names; unmatched types are
            // dropped and an entry that throws is skipped.
            for (int i = 0; i < data.Count; i++)
            {
                try
                {
                    if (data[i].Type == TypeEnum.SharePoint.ToString())
                        SitesListObj.Add(data[i]);
                    else if (data[i].Type == TypeEnum.OneDrive.ToString())
                        OneDriveUsersListObj.Add(data[i]);
                    else if (data[i].Type == TypeEnum.Mail.ToString())
                        MailBoxUsersListObj.Add(data[i]);
                }
                catch (Exception) { }
            }
            XmlUserSelectiveMapping objSelectiveUserMapping = new XmlUserSelectiveMapping();
            var dataSelective = objSelectiveUserMapping.Read(JobId);

            List<Items> mailBoxSelect = new List<Items>();
            List<Items> onedriveSelect = new List<Items>();
            List<Items> siteListSelect = new List<Items>();

            for (int i = 0; i < dataSelective.Count; i++)
            {
                try
                {
                    if (dataSelective[i].Type == TypeEnum.SharePoint.ToString())
                        siteListSelect.Add(dataSelective[i]);
                    else if (dataSelective[i].Type == TypeEnum.OneDrive.ToString())
                        onedriveSelect.Add(dataSelective[i]);
                    else if (dataSelective[i].Type == TypeEnum.Mail.ToString())
                        mailBoxSelect.Add(dataSelective[i]);
                }
                catch (Exception) { }
            }
            // These entries are appended to the same three select lists as the selective mapping
            // above, so an item present in both stores appears twice.
            XmlUserSelectiveforOneDrive objOnedrive = new XmlUserSelectiveforOneDrive();
            var dataOnedrive = objOnedrive.Read(JobId);


            for (int i = 0; i < dataOnedrive.Count; i++)
            {
                try
                {
                    if (dataOnedrive[i].Type == TypeEnum.SharePoint.ToString())
                        siteListSelect.Add(dataOnedrive[i]);
                    else if (dataOnedrive[i].Type == TypeEnum.OneDrive.ToString())
                        onedriveSelect.Add(dataOnedrive[i]);
                    else if (dataOnedrive[i].Type == TypeEnum.Mail.ToString())
                        mailBoxSelect.Add(dataOnedrive[i]);
                }
                catch (Exception) { }
            }

            // These updates run before the job lookup below, so they are written even when no
            // saved job has this id.
            foreach (var item in MailBoxUsersListObj)
            {
                objMappingService.UpdateStatus(JobId, item.Id, TypeEnum.Mail, StatusEnum.Failed);
            }
            foreach (var item in OneDriveUsersListObj)
            {
                objMappingService.UpdateStatus(JobId, item.Id, TypeEnum.OneDrive, StatusEnum.Failed);
            }
            foreach (var item in SitesListObj)
            {
                objMappingService.UpdateStatus(JobId, item.Id, TypeEnum.SharePoint, StatusEnum.Failed);
            }

            Console.WriteLine("JobId received: " + JobId);

            XmlJobStorageService objJob = new XmlJobStorageService();
            Job job = objJob.GetJob(JobId);
            if (job == null)
            {
                Console.WriteLine("No saved job has the id " + JobId + ".");
                return;
            }

            // A fresh Job is filled field by field. Any Job property not copied here keeps its
            // default, and the item and select lists come from this run's reads, not from the
            // saved job.
            Job backupJob = new Job();
            backupJob.Id = JobId;
            backupJob.Name = job.Name;
            backupJob.SourceCredential = sourceCred;
            

            backupJob.SitesList = SitesListObj;
            backupJob.MailBoxUsersList = MailBoxUsersListObj;
            backupJob.OneDriveUsersList = OneDriveUsersListObj;
            backupJob.SharePointBool = job.SharePointBool;
            backupJob.MailselectiveBackup = job.MailselectiveBackup;
            backupJob.OneDriveBackupBool = job.OneDriveBackupBool;
            backupJob.DestinationPath = job.DestinationPath;
            backupJob.OneDriveSelect = onedriveSelect;
            backupJob.SiteListSelect = siteListSelect;
            backupJob.MailBoxSelect = mailBoxSelect;
            backupJob.Hir = job.Hir;
            backupJob.incrementalSharePoint = job.incrementalSharePoint;
            backupJob.incrementalOndrive = job.incrementalOndrive;
            backupJob.incrementalMigration = job.incrementalMigration;
            backupJob.isDriveSelected = job.isDriveSelected;
            backupJob.isSitesSelected = job.isSitesSelected;
            backupJob.isMailBoxSelected = job.isMailBoxSelected;
            backupJob.isEmailSelected = job.isEmailSelected;
            backupJob.dateFilterMail = job.dateFilterMail;
            backupJob.dateFilterOneDrive = job.dateFilterOneDrive;
            backupJob.dateFilterSharepoint = job.dateFilterSharepoint;
            backupJob.isContactsSelected = job.isContactsSelected;
            backupJob.isCalendarSelected = job.isCalendarSelected;
            backupJob.isTasksSelected = job.isTasksSelected;
            backupJob.BackupFormat = job.BackupFormat;

            LogGenerator objLogger = new LogGenerator(logDestinationPath, JobId);


            Migration migration = new Migration(backupJob);
            // StartMigration contains no await, so this call runs the whole migration
            // synchronously and Main exits only after it ends.
            migration.StartMigration(objLogger);
        }
    }
}
