/*
 * Backs up the mailbox users of one job, one user at a time, by handing each user to a format
 * writer chosen from the job's backup format, and can also write the contacts of Graph contact
 * folders into a PST file. startBackup must run first, because it sets the credentials, the token
 * handler, the execution handler and the date range fields that UserDrive and
 * ProcessFolderRecursive read. For each user it records Progress, runs UserDrive inside a task it
 * waits on, then writes the progress record and records Stopped or Completed. UserDrive builds a
 * CPST, CMSG, CEML or CPDF writer, with or without the start and end dates. ProcessDriveItems
 * opens the PST file and ProcessFolderRecursive walks the folder tree, adding one PST folder per
 * Graph folder and one MAPI contact per Graph contact.
 */
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace LorraVia
{
    public class MigationContact
    {
        /// <summary>
        /// Built in startBackup with the job's logger; ProcessFolderRecursive reads it, so it stays
        /// null until a backup has started.
        /// </summary>
        TokkenHandler? m_objTokenHandler = null;
        CommonAPI.LogGenerator? m_objLogger = null;
        CExecutionHandlerForBackend m_CExeHandler = null;
        /// <summary>
        /// Allows three holders at once, but each user task is waited on before the next one
        /// starts, so in startBackup users run one at a time.
        /// </summary>
        private Semaphore m_SemaphoreForUsersControl = new Semaphore(3, 3);
        /// <summary>
        /// Source credentials copied from the job in startBackup; UserDrive builds a fresh token
        /// handler from them for every writer.
        /// </summary>
        private CommonAPI.Credential m_SrcCred = new CommonAPI.Credential();
        /// <summary>
        /// Replaced on every startBackup call; its job status is read after each user to tell a
        /// user stop from a normal finish.
        /// </summary>
        CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// Keeps each user's Mail status for the job: Progress before the work, then Stopped or
        /// Completed.
        /// </summary>
        private XmlUserMappingService objMappingService = new XmlUserMappingService();
        private XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        /// <summary>
        /// Set true when the job asks for selective mail backup; nothing here sets it back to
        /// false, so it stays true for later runs on the same instance.
        /// </summary>
        private bool Selective;
        bool m_demo = false;
        public string m_jobid;
        /// <summary>
        /// Start and end of the date range; both empty means no date filter, and UserDrive then
        /// picks the writer constructors without dates.
        /// </summary>
        private string startDate = string.Empty;
        private string enddate = string.Empty;

        /// <summary>
        /// is_Demo turns on the single-user limit in startBackup and is passed on to every writer.
        /// </summary>
        public MigationContact(bool is_Demo)
        {
            m_demo = is_Demo;

        }

        /// <summary>
        /// The caller awaits it and catches its exceptions. The method returns without doing
        /// anything when the users list is null or empty.
        /// </summary>
        public async Task startBackup(CommonAPI.Job objJob, LogGenerator logger)
        {
            m_jobid = objJob.Id;
            // A new execution handler per run, keyed by the job id, so the stop check reads this
            // job's status.
            m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);
            m_SrcCred = new CommonAPI.Credential
            {
                TenantId = objJob.SourceCredential.TenantId,
                ClientId = objJob.SourceCredential.ClientId,
                ClientSecret = objJob.SourceCredential.ClientSecret,
            };
            // Built with the logger; the writers get separate handlers built without it in
            // UserDrive.
            m_objTokenHandler = new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger);

            LogGenerator logg = logger;
            if (m_SrcCred == null)
            {

                logger.WriteLog($"Fraud aadmi tere key nhi hai ", 68, nameof(startBackup));
                return;
            }
            if (objJob.MailBoxUsersList == null || objJob.MailBoxUsersList.Count == 0)
            {
                return;
            }
            Console.WriteLine($"in Contact");
            var fileEx = objJob.BackupFormat;
            // A null or empty format falls back to PST.
            if (string.IsNullOrEmpty(fileEx))
            {
                fileEx = ".pst";
            }

            // Named from the local date at the start of the run, so runs on different days write
            // to different folders and runs on the same day share one.
            string destinationFolder = $"Office365_backup_{DateTime.Now:yyyy-MM-dd}";
            // The path is DestinationPath, then the dated folder, then mailbox; CreateDirectory
            // also creates any missing parent folders.
            String FolderPath = Path.Combine(Path.Combine(objJob.DestinationPath, destinationFolder), "mailbox");
            if (!Directory.Exists(FolderPath))
            {
                Directory.CreateDirectory(FolderPath);
            }
            // Only the Exchange entries of the job's selection are kept; below they decide whether
            // a user is backed up selectively.
            List<Items> FindMail = objJob.MailBoxSelect.Where(x => x.ExchangeType == CommonAPI.Type.EXCHANGE).ToList();
            if (objJob.MailselectiveBackup)

            {
                Selective = true;

            }
            string dateFilter = objJob.dateFilterMail;
            // Cleared on each run so a range from an earlier job on this instance does not carry
            // over.
            startDate = string.Empty;
            enddate = string.Empty;
            if (!string.IsNullOrEmpty(dateFilter) && dateFilter.Contains("to"))
            {
                // Splits on "to " with a trailing space: "A to B" gives "A " and "B", so startDate
                // keeps a trailing space. Text such as "A to" contains no "to " and yields one
                // part, and "A to B to C" yields three, so in both cases the fields stay empty and
                // no filter applies.
                var parts = dateFilter.Split(new[] { "to " }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    startDate = parts[0];
                    enddate = parts[1];
                }
            }
            // Captured by each user's task as that user's DestinationPath.
            String destinationNewFolder = FolderPath;
            if (FolderPath == null)
            {
                logger.WriteLog($"bhai path de de nhi call mt kar ", 143, nameof(startBackup));
                return;
            }
            for (int i = 0; i < objJob.MailBoxUsersList.Count; i++)
            {
                var user = objJob.MailBoxUsersList[i];

                // A null entry ends the whole run, so users after it are not processed.
                if (user == null)
                    return;

                // Marked Progress before the demo check, so a user rejected by the demo limit goes
                // straight from Progress to Completed with a message.
                objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.Mail, StatusEnum.Progress, "");
                // Created per user before any work and written in finally, so every processed user
                // leaves a record; it is also handed on to the writer.
                var initialStatus = new FileProgressStatus
                {
                    JobId = m_jobid,
                    UserId = user.Id,
                    FileId = "", // optional
                    FileName = "", // or actual filename if available
                    SourcePath = "Contact: " + user.Id,
                    DestinationPath = objJob.DestinationPath,
                    Status = "Running",
                    LastUpdated = DateTime.UtcNow,
                    Type = "M - Con"
                };

                // Demo runs allow one mailbox. If the stored id is empty or "Empty" and user A
                // comes first, A is saved and backed up; user B then gets Completed with the limit
                // message and is skipped.
                if (m_demo)
                {
                    var stored = DemoUserTrack.DemoUserIdMailRetrive();
                    if (string.IsNullOrEmpty(stored) || stored == "Empty")
                    {
                        DemoUserTrack.DemoUserIDMailSave(user.Id);

                    }
                    else if (user.Id != stored)
                    {
                        logg.WriteLog("Only 1 User allowed in demo", 181, nameof(startBackup));
                        string message = $"Only 1 User allowed in demo";
                        objMappingService.UpdateStatus(objJob.Id, user.Id, TypeEnum.Mail, StatusEnum.Completed, message);
                        continue;
                    }

                }

                // A history service per user, tagged as Contact, passed through UserDrive to the
                // writer.
                MigrationHistoryService m_HistorySave = new MigrationHistoryService(m_jobid, objJob.SessionId, TypeEnum.Contact, "");
                // Wait blocks until this user finishes; the body catches its own exceptions, so a
                // failing user does not stop the loop.
                Task.Run(async () =>
                {

                    try
                    {
                        // Taken inside the try, so the Release in finally always pairs with it.
                        m_SemaphoreForUsersControl.WaitOne();
                        // The writer gets the dated mailbox folder and the job format, not the raw
                        // DestinationPath used in the progress record.
                        var mapping = new User
                        {
                            UserId = user.Id,
                            DestinationPath = destinationNewFolder,
                            UserName = user.Name,
                            fileExtension = fileEx

                        };
                        // A mailbox with no contact folder picked is backed up whole, in a selective job too.
                        await this.UserDrive(mapping, logg, initialStatus, m_HistorySave, Selective && FindMail.Any(x => x.Id == user.Id && !string.IsNullOrEmpty(x.Paths) && x.isSelected), FindMail);

                        if (this.m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                        {
                            objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.Mail, StatusEnum.Stopped, "stopped by user");

                        }

                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog(ex.ToString(), 221, nameof(startBackup));

                    }
                    finally
                    {
                        fileProgressStatusService.Write(initialStatus, true);
                        try
                        {
                            // An exception here leaves the user at Progress rather than Completed.
                            if (this.m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
                            {
                                objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.Mail, StatusEnum.Stopped, "stopped by user");

                            }
                            else
                            {
                                objMappingService.UpdateStatus(m_jobid, user.Id, TypeEnum.Mail, StatusEnum.Completed, "");
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                        m_SemaphoreForUsersControl.Release();
                    }
                }).Wait();
            }
        }

        /// <summary>
        /// Picks the writer by an exact, case-sensitive match on the extension; any other value,
        /// such as ".PST" or ".mbox", writes nothing and logs nothing. Each writer gets its own
        /// token handler built from m_SrcCred, so startBackup must have set it first. Although the
        /// method is async, it awaits nothing.
        /// </summary>
        public async Task UserDrive(User userInfo, LogGenerator logger, FileProgressStatus initialStatus, MigrationHistoryService m_HistorySave, bool selective, List<Items> fullMailboxList)
        {
            try
            {
                var fileExtensionValue = userInfo.fileExtension;

                if (fileExtensionValue == ".pst")
                {
                    // An empty startDate picks the constructor without a date range; a non-empty
                    // one passes startDate and enddate as parsed in startBackup.
                    if (startDate == string.Empty)
                    {
                        IFileExtention writer = new CPST(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret), logger, m_demo, initialStatus, m_jobid, m_HistorySave, selective, fullMailboxList);
                        writer.SaveMessage(userInfo, logger);
                    }
                    else
                    {
                        IFileExtention writer = new CPST(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret), logger, m_demo, initialStatus, m_jobid, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                        writer.SaveMessage(userInfo, logger);
                    }


                }

                if (fileExtensionValue == ".msg")
                {
                    if (startDate == string.Empty)
                    {
                        IFileExtention writer = new CMSG(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret), logger, m_demo, initialStatus, m_jobid, m_HistorySave, selective, fullMailboxList);
                        writer.SaveMessage(userInfo, logger);
                    }
                    else
                    {
                        IFileExtention writer = new CMSG(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret), logger, m_demo, initialStatus, m_jobid, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                        writer.SaveMessage(userInfo, logger);
                    }



                }
                if (fileExtensionValue == ".eml")
                {
                    if (startDate == string.Empty)
                    {
                        IFileExtention writer = new CEML(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret), logger, m_demo, initialStatus, m_jobid, m_HistorySave, selective, fullMailboxList);
                        writer.SaveMessage(userInfo, logger);
                    }
                    else
                    {
                        IFileExtention writer = new CEML(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret), logger, m_demo, initialStatus, m_jobid, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                        writer.SaveMessage(userInfo, logger);
                    }


                }

                if (fileExtensionValue == ".pdf")
                {
                    if (startDate == string.Empty)
                    {
                        IFileExtention writer = new CPDF(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret), logger, m_demo, initialStatus, m_jobid, m_HistorySave, selective, fullMailboxList);
                        writer.SaveMessage(userInfo, logger);
                    }
                    else
                    {
                        IFileExtention writer = new CPDF(new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret), logger, m_demo, initialStatus, m_jobid, m_HistorySave, selective, fullMailboxList, startDate, enddate);
                        writer.SaveMessage(userInfo, logger);
                    }

                }

            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is not rethrown, so startBackup
                // still records the user as Completed after a writer failure.
                logger.WriteLog("[EXCEPTION] UserDrive failed: " + ex.Message, 370, nameof(UserDrive));
            }
        }

        /// <summary>
        /// Creates SaveFolder if needed and writes a single Unicode PST named ContactBackup.pst
        /// into it, with each given Graph folder and its children becoming subfolders of the PST
        /// root.
        /// </summary>
        public async Task ProcessDriveItems(List<GraphContactFolder> folders, string token, string user, string SaveFolder, string fileEx, LogGenerator logger)
        {
            if (!Directory.Exists(SaveFolder))
            {
                Directory.CreateDirectory(SaveFolder);
            }

            string pstPath = Path.Combine(SaveFolder, $"ContactBackup.pst");

            // The using block disposes the PST after every folder is processed, which closes the
            // file before the success message is logged.
            using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.Create(
                pstPath,
                Aspose.Email.Storage.Pst.FileFormatVersion.Unicode))
            {
                // Create a Contact folder inside PST
                var contactFolderInfo = pst.RootFolder.AddSubFolder("Contacts", "IPF.Contact");

                foreach (var folder in folders)
                {
                    // Folders run in order; ProcessFolderRecursive catches its own errors, so one
                    // bad folder does not stop the rest and the success message is still logged.
                    await ProcessFolderRecursive(folder, pst.RootFolder, user, logger);
                }
            }

            logger.WriteLog("[SUCCESS] PST created at " + pstPath, 401, nameof(ProcessDriveItems));
        }
        /// <summary>
        /// Depth-first: adds a PST folder for this Graph folder, writes its contacts, then does the
        /// same for each child folder under the new PST folder. Errors are caught at two levels:
        /// per contact, which skips only that contact, and per folder, which skips whatever part of
        /// the folder was not yet done, including its children.
        /// </summary>
        private async Task ProcessFolderRecursive(GraphContactFolder folder, Aspose.Email.Storage.Pst.FolderInfo pstParentFolder, string user, CommonAPI.LogGenerator logger)
        {
            try
            {
                // The token handler is the job's, set in startBackup; m_CExeHandler is never
                // assigned, as in the format writers.
                var contactPresenters = new MOCommunicator.ContactOprations(m_objTokenHandler, logger, m_CExeHandler);
                // PST folder for this Graph folder
                var contactFolderInfo = pstParentFolder.AddSubFolder(folder.displayName ?? "Contacts", "IPF.Contact");

                // Get contacts in this folder
                string apiError = "";
                // Contacts are fetched by the Graph folder id, not by its name.
                var contacts = contactPresenters.GetContactItemsList(ref apiError, user, folder.id);

                // A null list throws here and the outer catch logs it, so the child folders of
                // this folder are then not visited.
                foreach (var c in contacts)
                {
                    // Build a MAPI contact and add it to the PST folder of this Graph folder
                    try
                    {
                        var mapiContact = new Aspose.Email.Mapi.MapiContact(c.givenName, c.surname, "");
                        // Emails
                        if (!string.IsNullOrEmpty(c.primaryEmailAddress?.Address))
                            mapiContact.ElectronicAddresses.Email1 = new Aspose.Email.Mapi.MapiContactElectronicAddress(c.primaryEmailAddress.Address);

                        if (!string.IsNullOrEmpty(c.secondaryEmailAddress?.Address))
                            mapiContact.ElectronicAddresses.Email2 = new Aspose.Email.Mapi.MapiContactElectronicAddress(c.secondaryEmailAddress.Address);

                        if (!string.IsNullOrEmpty(c.tertiaryEmailAddress?.Address))
                            mapiContact.ElectronicAddresses.Email3 = new Aspose.Email.Mapi.MapiContactElectronicAddress(c.tertiaryEmailAddress.Address);

                        // Phones
                        if (!string.IsNullOrEmpty(c.mobilePhone))
                            mapiContact.Telephones.MobileTelephoneNumber = c.mobilePhone;

                        // Only the first entry of businessPhones is kept, and only when it is
                        // non-empty.
                        if (c.businessPhones != null && c.businessPhones.Any())
                        {
                            var businessPhone = c.businessPhones.FirstOrDefault();
                            if (!string.IsNullOrEmpty(businessPhone))
                                mapiContact.Telephones.BusinessTelephoneNumber = businessPhone;
                        }

                        // Address (only first physical address in list)
                        var address = new Aspose.Email.Mapi.MapiContactPhysicalAddress();
                        // Only the first postal address is used, each field is copied only when
                        // non-empty, and the result is stored as the home address. For example, a
                        // first address with only a city and a country fills City and Country and
                        // leaves the other fields unset.
                        if (!string.IsNullOrEmpty(c.postalAddresses?.FirstOrDefault()?.street))
                            address.Street = c.postalAddresses.First().street;

                        if (!string.IsNullOrEmpty(c.postalAddresses?.FirstOrDefault()?.city))
                            address.City = c.postalAddresses.First().city;

                        if (!string.IsNullOrEmpty(c.postalAddresses?.FirstOrDefault()?.state))
                            address.StateOrProvince = c.postalAddresses.First().state;

                        if (!string.IsNullOrEmpty(c.postalAddresses?.FirstOrDefault()?.postalCode))
                            address.PostalCode = c.postalAddresses.First().postalCode;

                        if (!string.IsNullOrEmpty(c.postalAddresses?.FirstOrDefault()?.countryOrRegion))
                            address.Country = c.postalAddresses.First().countryOrRegion;

                        if (mapiContact != null && mapiContact.PhysicalAddresses != null)
                        {
                            mapiContact.PhysicalAddresses.HomeAddress = address;
                        }

                        contactFolderInfo.AddMapiMessageItem(mapiContact);
                    }
                    catch (Exception exItem)
                    {
                        // The display name identifies the failed contact; the loop goes on with
                        // the next one.
                        logger.WriteLog("[ERROR] Writing contact " + c.displayName + ": " + exItem.Message, 508, nameof(ProcessFolderRecursive));
                    }
                }

                // Recurse: child folders attached under contactFolderInfo
                var childFolders = contactPresenters.GetContactFolders(ref apiError, user, folder.id);
                // apiError carries over from the contact fetch; if it is non-empty after this
                // call, the error is logged and no child folder is visited.
                if (!string.IsNullOrEmpty(apiError))
                {
                    logger.WriteLog("[API ERROR] Fetching child folders for " + folder.displayName + ": " + apiError, 516, nameof(ProcessFolderRecursive));
                }
                else if (childFolders != null && childFolders.Count > 0)
                {
                    foreach (var child in childFolders)
                    {
                        // Children nest under this folder's PST folder, so the PST mirrors the
                        // Graph folder tree and the recursion is as deep as that tree.
                        await ProcessFolderRecursive(child, contactFolderInfo, user, logger);
                    }
                }

                contactFolderInfo = null;
            }
            catch (Exception ex)
            {
                // Only the message is logged; the caller goes on with the next sibling folder.
                logger.WriteLog("[EXCEPTION] Processing folder " + folder.displayName + ": " + ex.Message, 528, nameof(ProcessFolderRecursive));
            }
        }


    }
}
