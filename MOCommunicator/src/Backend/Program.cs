/*
 * Prepares one backup job from a job id given as the first argument. It loads the job's stored
 * credential and mapped items, then sorts the items into SharePoint site, OneDrive and mailbox
 * lists by their Type text. Each sorted item is marked InProgress through the mapping service
 * before any further work. It then reads the stored job details and builds a Job that carries the
 * credential, the three lists and the job's selection flags, and opens a log for the job.
 */
using CommonAPI;
using LocalOprations;
using RestSharp.Serializers.Json;
using MOCommunicator;
using System;
using System.Collections.Generic;
using static System.Net.WebRequestMethods;


namespace Backend
{
    class Program
    {
        public static void Main(string[] args)
        {
            



            Console.WriteLine("Test");

            // Check if any argument was passed
            if (args.Length == 0)
            {
                // Without a job id nothing can be looked up, so the program prints a message and
                // ends before any stored state is touched.
                Console.WriteLine("JobId argument is missing.");
                return;
            }
                       


            string _logFolderPath = "main_TempLog";

            string jobId = args[0];


            XmlJobCredentialStorageService objCredentialService = new XmlJobCredentialStorageService();

            XmlUserMappingService objMappingService = new XmlUserMappingService();

            //Get Creds

            CommonAPI.Credential objCred = objCredentialService.GetCredentials(jobId);


           
            XmlUserMappingService uhh = new XmlUserMappingService();

            // Every item mapped to the job comes back in one list, and its Type string decides
            // which of the three lists below it joins.
            List<Items> allUsers = objMappingService.Read(jobId);


            List<Items> sites = new List<Items>();

            List<Items> oneDriveUsers = new List<Items>();

            List<Items> mailUsers = new List<Items>();

           
            for(int i =0;i< allUsers.Count; i++)
            {
                try
                {
                   
                    // Type is text, so it is matched against the enum member names. An item whose
                    // Type matches none of the three is left out of the job, and an exception
                    // while reading one item is caught so the remaining items are still sorted.
                    if (allUsers[i].Type == TypeEnum.UserMailbox.ToString())
                    {
                        mailUsers.Add(allUsers[i]);
                    }
                    else if(allUsers[i].Type == TypeEnum.UserOneDrive.ToString())
                    {
                        oneDriveUsers.Add(allUsers[i]);
                    }
                    else if (allUsers[i].Type == TypeEnum.SharePointSite.ToString())
                    {
                        sites.Add(allUsers[i]);
                    }
                }
                catch (Exception)
                {
                }
            }

        
            // Each list is updated with the TypeEnum member that matches it, so every sorted
            // item's stored status becomes InProgress before the Job object exists.
            foreach(Items x in sites)
            {
                string ID = x.Id;
                uhh.UpdateStatus(jobId, ID, TypeEnum.SharePointSite, StatusEnum.InProgress, null);

            }
            foreach (Items x in oneDriveUsers)
            {
                string ID = x.Id;
                uhh.UpdateStatus(jobId, ID, TypeEnum.UserOneDrive, StatusEnum.InProgress, null);

            }
            foreach (Items x in mailUsers)
            {
                string ID = x.Id;
                uhh.UpdateStatus(jobId, ID, TypeEnum.UserMailbox, StatusEnum.InProgress, null);

            }





            Console.WriteLine("JobId received: " + jobId);


            //fetchinng job Details
            XmlJobStorageService JobDetailsService = new XmlJobStorageService();

            Job JobDetails = JobDetailsService.GetJob(jobId);

            // Name, destination and the selection flags come from the stored job record, while the
            // credential and the three item lists come from the steps above.
            Job job = new Job()
            {
                Id = jobId,
                Name = JobDetails.Name,
                SourceCredential = objCred,
                SitesList = sites,
                MailBoxUsersList = mailUsers,
                OneDriveUsersList = oneDriveUsers,
                DestinationPath = JobDetails.DestinationPath,
                isDriveSelected = JobDetails.isDriveSelected,
                isSitesSelected = JobDetails.isSitesSelected,
                isMailBoxSelected = JobDetails.isMailBoxSelected,
                isEmailSelected = JobDetails.isEmailSelected,
                isContactsSelected = JobDetails.isContactsSelected,
                isCalendarSelected = JobDetails.isCalendarSelected,
                isTasksSelected = JobDetails.isTasksSelected



            };




            // The log is keyed by the job id and placed under the folder name held in
            // _logFolderPath.
            LogGenerator Logger = new LogGenerator(_logFolderPath, jobId);

           



        }
    }
}
