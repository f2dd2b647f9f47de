/*
 * Exports one user's contacts into a Unicode PST file named ContactBackup.pst, placed in a folder
 * named after the user under the destination path. SaveMessage is the entry point: it binds the
 * job-status handler and fetches a token. It then either walks the user's entries in
 * selectivelist, or takes the top-level contact folders and exports the source Contacts folder
 * first and the other folders after it. Both paths put a Contacts folder in the PST and pass each
 * source folder to ProcessFolderRecursive, which copies the folder tree, applies the optional date
 * window and hands contacts to SaveContactsToPstFolder for conversion. One shared progress object
 * is written throughout, and a stop flag latched by CheckUserStopStatus is checked before each
 * folder and contact.
 */
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using Aspose.Words;
using CommonAPI;
using LicenseApi;
using LocalOprations;
using MOCommunicator;
using FolderInfo = Aspose.Email.Storage.Pst.FolderInfo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
namespace LorraVia;
/// <summary>
/// Each instance serves one job id and holds a one-way stop latch, so once it has seen a stop it
/// stays stopped for every later call.
/// </summary>
public class CPST : IFileExtention
{
    private readonly XmlUserMappingService objMappingService = new XmlUserMappingService();
    /// <summary>
    /// Every progress write in this class goes through this service, always with the single shared
    /// m_fileProgressStatus object.
    /// </summary>
    private readonly XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
    private readonly XmlExecutionStatusService xmlService = new XmlExecutionStatusService();

    private TokkenHandler m_objTokenHandler;
    private LogGenerator m_objLogger;
    private CExecutionHandlerForBackend m_CExeHandler;
    /// <summary>
    /// Bound to the job id at the start of SaveMessage and read by CheckUserStopStatus. Until
    /// SaveMessage has run, stop checks made through the other public methods can only reach their
    /// catch and log.
    /// </summary>
    private CExecutionHandlerForBackend m_objExecutionHandler;
    /// <summary>
    /// Set only to true, and only by CheckUserStopStatus; volatile so that a write on one thread is
    /// seen by reads after awaits that resume on another.
    /// </summary>
    private volatile bool m_stop = false;
    /// <summary>
    /// One status object is reused for every folder and contact: FileSize, UploadedBytes, FileId
    /// and Status are overwritten in place, and the same object is handed to the history service
    /// each time.
    /// </summary>
    private FileProgressStatus m_fileProgressStatus;
    private bool m_demo = false;
    public string m_jobid;
    private MigrationHistoryService m_HistorySave;
    /// <summary>
    /// StartDate and enddate stay empty with the first constructor, which switches the date filter
    /// off; the filter needs both values in dd-MM-yyyy form.
    /// </summary>
    private string StartDate = string.Empty;
    private string enddate = string.Empty;
    bool m_selective = false;
    /// <summary>
    /// Read only on the selective path, where it is narrowed to the entries that match the current
    /// user.
    /// </summary>
    public List<CommonAPI.Items>? selectivelist = null;
    /// <summary>
    /// Builds an exporter with no date window, so every fetched contact is saved.
    /// </summary>
    public CPST(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<CommonAPI.Items>? selectivelist)
    {
        m_objTokenHandler = tokenHandler;
        this.m_demo = is_Bool;
        this.m_fileProgressStatus = initialStatus;
        m_objLogger = logger;
        m_jobid = Jobid;
        this.m_HistorySave = historySave;
        m_selective = selective;
        this.selectivelist = selectivelist;
    }
    /// <summary>
    /// The dates are only stored here and are parsed later for each folder. A bad format shows up
    /// as a logged parse error per folder, and those contacts are then saved unfiltered.
    /// </summary>
    public CPST(TokkenHandler tokenHandler, LogGenerator logger, bool is_Bool, FileProgressStatus initialStatus, string Jobid, MigrationHistoryService historySave, bool selective, List<CommonAPI.Items>? selectivelist, string startdate, string enddate)
    {
        m_objTokenHandler = tokenHandler;
        this.m_demo = is_Bool;
        this.m_fileProgressStatus = initialStatus;
        m_objLogger = logger;
        m_jobid = Jobid;
        this.m_HistorySave = historySave;
        this.StartDate = startdate;
        this.enddate = enddate;
        m_selective = selective;
        this.selectivelist = selectivelist;
    }

    /// <summary>
    /// Returns to its caller at the first incomplete await, so callers cannot wait for the export
    /// to finish. Every exception inside is caught and logged, and the finally writes the progress
    /// status on every exit, including the early returns.
    /// </summary>
    public async void SaveMessage(User userInfo, LogGenerator logger)
    {
        try
        {
            // Must come before the first stop check, because CheckUserStopStatus asks this handler
            // for the job's status.
            m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobid);
            string errMsg = "";
            string user = userInfo.UserId;

            // Check stop before starting
            if (m_stop || CheckUserStopStatus(user, logger)) return;

            // A non-empty errMsg from the token fetch ends the run before any directory or file is
            // created.
            string token = m_objTokenHandler.GetToken(ref errMsg);
            if (!string.IsNullOrEmpty(errMsg)) { logger.WriteLog($"[Error]: {errMsg}", 84, "SaveMessage"); return; }

            string fileEx = userInfo.fileExtension;
            // A null UserName puts the PST directly in DestinationPath.
            string SaveFolder = Path.Combine(userInfo.DestinationPath, userInfo.UserName ?? "");

            if (m_selective)
            {
                await selectiveMailBoxPst(userInfo, SaveFolder, logger);
            }
            else
            {
                ContactOprations vmContact = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);
                // An empty parent id asks for the user's top-level folders; any error here ends
                // the run before the PST is created.
                List<GraphContactFolder> folders = vmContact.GetContactFolders(ref errMsg, user, "");
                if (!string.IsNullOrEmpty(errMsg)) { logger.WriteLog($"[API Error]: {errMsg}", 106, "SaveMessage"); return; }
                if (m_stop || CheckUserStopStatus(user, logger)) return;

                await ProcessDriveItems(folders, token, user, SaveFolder, fileEx, logger);
            }
        }
        catch (Exception ex) { logger.WriteLog($"[SaveMessage Fatal Error]: {ex.Message}", 116, "SaveMessage"); }
        finally { fileProgressStatusService.Write(m_fileProgressStatus, true); }
    }

    /// <summary>
    /// Exports only the folders in selectivelist whose Id matches this user, which are selected and
    /// which have a non-empty Paths. Apart from the one named Contacts, each chosen folder starts
    /// as a direct child of the PST's Contacts folder, whatever its nesting in the source.
    /// </summary>
    public async Task selectiveMailBoxPst(User userInfo, string SaveFolder, LogGenerator logger)
    {
        string errMsg = "";
        var vm = new { user = userInfo.UserId };

        try
        {
            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(SaveFolder)) Directory.CreateDirectory(SaveFolder);
            if (m_stop || CheckUserStopStatus(vm.user, logger)) return;

            fileProgressStatusService.Write(m_fileProgressStatus, true);
            string pstPath = Path.Combine(SaveFolder, "ContactBackup.pst");

            // Leaving the using block disposes the storage, including on the early returns from
            // the stop checks, so a stop leaves a closed file holding what was added so far.
            using (PersonalStorage vPST = PersonalStorage.Create(pstPath, FileFormatVersion.Unicode))
            {
                try
                {
                    string _pst_name = "ContactBackup";
                    MailOperations mailOperations = new MailOperations(m_objTokenHandler, logger, m_CExeHandler);
                    vPST.Store.ChangeDisplayName(_pst_name);
                    // The store name and the root folder's Unicode display-name property get the
                    // same text. Any failure is swallowed so that naming never blocks the export.
                    long tag = MapiPropertyTag.PR_DISPLAY_NAME_W;
                    MapiProperty objMapiProperty = new MapiProperty(tag, Encoding.Unicode.GetBytes(_pst_name));
                    if (vPST.RootFolder.Properties != null) vPST.RootFolder.Properties[tag] = objMapiProperty;
                }
                catch { }

                ContactOprations contactOperations = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);
                // Reuses a Contacts folder if the new store already has one; otherwise it adds one
                // and marks it as a contact container.
                var rootPstFolder = vPST.RootFolder.GetSubFolder("Contacts", true);
                if (rootPstFolder == null)
                {
                    rootPstFolder = vPST.RootFolder.AddSubFolder("Contacts", true);
                    rootPstFolder.ChangeContainerClass("IPF.Contact");
                }

                // If selectivelist is null, Where throws and the outer catch logs it, leaving a
                // PST with only its Contacts folder.
                var userFolders = selectivelist
                    .Where(x => x.Id == vm.user && !string.IsNullOrEmpty(x.Paths) && x.isSelected == true)
                    .ToList();

                foreach (var folder in userFolders)
                {
                    // Checked before each selected folder, so a stop skips the folders that
                    // remain.
                    if (m_stop || CheckUserStopStatus(vm.user, logger)) return;

                    // Check if this is the Contacts folder (root)
                    if (folder.Name != null && folder.Name.Equals("Contacts", StringComparison.OrdinalIgnoreCase))
                    {
                        // Under the PST root it resolves to the Contacts folder above, which gets
                        // its own contacts and, through the recursion, its sub-folders.
                        await ProcessFolderRecursive(new GraphContactFolder { id = folder.folderId, displayName = folder.Name }, vPST.RootFolder, vm.user, logger);
                    }
                    else
                    {
                        // Handle other contact folders if they exist
                        var otherFolder = new GraphContactFolder()
                        {
                            id = folder.folderId,
                            displayName = folder.Name
                        };
                        await ProcessFolderRecursive(otherFolder, rootPstFolder, vm.user, logger);
                    }
                }
            }
        }
        catch (Exception ex) { logger?.WriteLog($"[selectiveMailBoxPst Error]: {ex.Message}", 202, "selectiveMailBoxPst"); }
    }

    /// <summary>
    /// Saves the contacts of the source Contacts folder straight into the PST's Contacts folder,
    /// then walks the folder list. The children of the source Contacts folder and every other
    /// top-level folder all become sub-folders of that same PST folder.
    /// </summary>
    public async Task ProcessDriveItems(List<GraphContactFolder> folders, string token, string user, string SaveFolder, string fileEx, LogGenerator logger)
    {
        if (!Directory.Exists(SaveFolder)) Directory.CreateDirectory(SaveFolder);

        if (m_stop || CheckUserStopStatus(user, logger)) return;

        fileProgressStatusService.Write(m_fileProgressStatus, true);
        
        // Create the PST file
        string pstFilePath = Path.Combine(SaveFolder, "ContactBackup.pst");
        // Disposal at the end of this block, or on any early return inside it, closes the PST
        // file.
        using (PersonalStorage vPST = PersonalStorage.Create(pstFilePath, FileFormatVersion.Unicode))
        {
            try
            {
                string _pst_name = "ContactBackup";
                vPST.Store.ChangeDisplayName(_pst_name);
                long tag = MapiPropertyTag.PR_DISPLAY_NAME_W;
                MapiProperty objMapiProperty = new MapiProperty(tag, Encoding.Unicode.GetBytes(_pst_name));
                if (vPST.RootFolder.Properties != null) vPST.RootFolder.Properties[tag] = objMapiProperty;
            }
            catch { }

            ContactOprations vmContact = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);

            // Create root Contacts folder in PST
            var rootContactsFolder = vPST.RootFolder.GetSubFolder("Contacts", true);
            if (rootContactsFolder == null)
            {
                rootContactsFolder = vPST.RootFolder.AddSubFolder("Contacts", true);
                rootContactsFolder.ChangeContainerClass("IPF.Contact");
            }

            // Get contacts from default Contacts folder
            string errMsg = "";
            // Falls back to the literal id "contacts" when the list is null or has no folder named
            // Contacts in any letter case; otherwise the first match's id is used.
            string targetFolderId = "contacts";
            if (folders != null)
            {
                var contactsFolder = folders.FirstOrDefault(f => f.displayName != null && f.displayName.Equals("Contacts", StringComparison.OrdinalIgnoreCase));
                if (contactsFolder != null) targetFolderId = contactsFolder.id;
            }

            fileProgressStatusService.Write(m_fileProgressStatus, false);
            // An API error is only logged; a null list skips both the filter and the save below.
            var rootItems = vmContact.GetContactItemsList(ref errMsg, user, targetFolderId);
            if (!string.IsNullOrEmpty(errMsg)) logger.WriteLog($"[API Error] Fetching contacts of Contacts: {errMsg}", 232, "ProcessDriveItems");
            
            // Filter contacts by date range
            if (rootItems != null && rootItems.Count > 0 && !string.IsNullOrEmpty(StartDate) && !string.IsNullOrEmpty(enddate))
            {
                var _startdate = StartDate.Trim();
                var _enddate = enddate.Trim();

                if (!string.IsNullOrEmpty(_startdate) && !string.IsNullOrEmpty(_enddate))
                {
                    try
                    {
                        DateTime startdatea = DateTime.ParseExact(_startdate, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        // ParseExact yields midnight of the end day, and adding one day then
                        // removing one tick makes it 23:59:59.9999999 of that same day. A contact
                        // created at any time on the end day therefore passes the inclusive test
                        // below.
                        DateTime enddatea = DateTime.ParseExact(_enddate, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture).AddDays(1).AddTicks(-1);

                        // A parse failure jumps to the catch before this assignment, so the list
                        // stays unfiltered.
                        rootItems = rootItems
                            .Where(x => x.createdDateTime >= startdatea && x.createdDateTime <= enddatea)
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        logger?.WriteLog($"[Date Parse Error]: {ex.Message}", 288, "ProcessDriveItems");
                    }
                }
            }

            if (m_stop || CheckUserStopStatus(user, logger)) return;

            // Save root contacts
            if (rootItems != null && rootItems.Count > 0)
            {
                // An empty filtered list skips this call, so FileSize keeps its previous value.
                await SaveContactsToPstFolder(rootItems, rootContactsFolder!, user, logger);
            }

            // Process subfolders
            if (folders != null)
            {
                foreach (var folder in folders)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;

                    // If folder is "Contacts", it's the root folder, get its subfolders
                    if (folder.displayName != null && folder.displayName.Equals("Contacts", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the children of the source Contacts folder are walked here. Its own
                        // contacts were saved above, so recursing into the folder itself would
                        // save them a second time.
                        var subFolders = vmContact.GetContactFolders(ref errMsg, user, folder.id);
                        if (subFolders != null && subFolders.Count > 0)
                        {
                            foreach (var subFolder in subFolders)
                            {
                                if (m_stop || CheckUserStopStatus(user, logger)) return;
                                await ProcessFolderRecursive(subFolder, rootContactsFolder!, user, logger);
                            }
                        }
                    }
                    else
                    {
                        // Handle other contact folders if they exist
                        await ProcessFolderRecursive(folder, rootContactsFolder!, user, logger);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Depth-first copy of one source folder. It gets or creates a same-named PST folder under
    /// pstParentFolder, saves that folder's filtered contacts, then recurses into each child with
    /// the new PST folder as parent. Exceptions are caught here, so a failing folder ends only its
    /// own branch and the caller's loop moves on to its siblings.
    /// </summary>
    private async Task ProcessFolderRecursive(GraphContactFolder folder, FolderInfo pstParentFolder, string user, LogGenerator logger)
    {
        if (folder == null || m_stop || CheckUserStopStatus(user, logger)) return;
        try
        {
            fileProgressStatusService.Write(m_fileProgressStatus, true);
            ContactOprations vmContact = new ContactOprations(m_objTokenHandler, logger, m_CExeHandler);

            // A null display name becomes SubContactFolder. Two source folders with the same name
            // under one parent write into one shared PST folder, because the lookup below finds
            // the first one's folder.
            string pstFolderName = folder.displayName ?? "SubContactFolder";
            var pstFolder = pstParentFolder.GetSubFolder(pstFolderName, true);
            if (pstFolder == null)
            {
                pstFolder = pstParentFolder.AddSubFolder(pstFolderName, "IPF.Contact");
            }

            string errMsg = "";
            // An API error is logged but does not stop the walk: a null or empty list only skips
            // the save, and the child folders are still fetched.
            var items = vmContact.GetContactItemsList(ref errMsg, user, folder.id);
            if (!string.IsNullOrEmpty(errMsg)) logger.WriteLog($"[API Error] Fetching contacts of {folder.displayName}: {errMsg}", 325, "ProcessFolderRecursive");

            // Filter contacts by date range
            if (items != null && items.Count > 0 && !string.IsNullOrEmpty(StartDate) && !string.IsNullOrEmpty(enddate))
            {
                var _startdate = StartDate.Trim();
                var _enddate = enddate.Trim();

                if (!string.IsNullOrEmpty(_startdate) && !string.IsNullOrEmpty(_enddate))
                {
                    try
                    {
                        DateTime startdatea = DateTime.ParseExact(_startdate, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        DateTime enddatea = DateTime.ParseExact(_enddate, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture).AddDays(1).AddTicks(-1);

                        items = items
                            .Where(x => x.createdDateTime >= startdatea && x.createdDateTime <= enddatea)
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        logger?.WriteLog($"[Date Parse Error]: {ex.Message}", 379, "ProcessFolderRecursive");
                    }
                }
            }

            if (m_stop || CheckUserStopStatus(user, logger)) return;

            if (items != null && items.Count > 0)
            {
                await SaveContactsToPstFolder(items, pstFolder, user, logger);
            }

            if (m_stop || CheckUserStopStatus(user, logger)) return;

            // Children are listed only after this folder's contacts are saved, and each child gets
            // its own stop check before its recursion starts.
            var subFolders = vmContact.GetContactFolders(ref errMsg, user, folder.id);
            if (subFolders != null && subFolders.Count > 0)
            {
                foreach (var subFolder in subFolders)
                {
                    if (m_stop || CheckUserStopStatus(user, logger)) return;
                    await ProcessFolderRecursive(subFolder, pstFolder, user, logger);
                }
            }
        }
        catch (Exception ex) { logger.WriteLog($"[Folder Error] {folder.displayName}: {ex.Message}", 406, "ProcessFolderRecursive"); }
    }

    /// <summary>
    /// Converts each contact into a MapiContact and adds it to targetPstFolder one at a time,
    /// writing progress and a history record for each. A failure on one contact is logged and the
    /// loop continues with the next. A stop ends the loop but keeps the contacts already added.
    /// </summary>
    private async Task SaveContactsToPstFolder(List<Contact> contacts, FolderInfo targetPstFolder, string user, LogGenerator logger)
    {
        int index = 0;
        // Holds the count for this call only and is overwritten for each folder.
        m_fileProgressStatus.FileSize = contacts.Count.ToString();

        // A folder found by name may carry another container class. Forcing IPF.Contact is best
        // effort, and any error is ignored.
        if (targetPstFolder != null && targetPstFolder.ContainerClass != "IPF.Contact")
        {
            try { targetPstFolder.ChangeContainerClass("IPF.Contact"); } catch { }
        }

        foreach (var item in contacts)
        {
            if (m_stop || CheckUserStopStatus(user, logger)) break;
            index++;

            fileProgressStatusService.Write(m_fileProgressStatus, true);
            m_fileProgressStatus.UploadedBytes = index.ToString();

            // The check runs after index is incremented. With 250 contacts, items 1 to 100 are
            // saved; at item 101 the status is recorded and the loop ends without saving it.
            if (m_demo && index > 100)
            {
                fileProgressStatusService.Write(m_fileProgressStatus, false);
                m_HistorySave.Add(m_fileProgressStatus);
                break;
            }

            try
            {
                var mapiContact = new MapiContact();

                // Basic name information
                mapiContact.NameInfo.GivenName = item.givenName ?? "";
                mapiContact.NameInfo.Surname = item.surname ?? "";
                // Missing parts fall away under Trim: a given name "A" with a null surname gives
                // "A " and then "A".
                mapiContact.NameInfo.DisplayName = $"{item.givenName} {item.surname}".Trim();

                // Email addresses
                if (!string.IsNullOrEmpty(item.primaryEmailAddress?.Address))
                    mapiContact.ElectronicAddresses.Email1 = new MapiContactElectronicAddress(item.primaryEmailAddress.Address);
                
                if (!string.IsNullOrEmpty(item.secondaryEmailAddress?.Address))
                    mapiContact.ElectronicAddresses.Email2 = new MapiContactElectronicAddress(item.secondaryEmailAddress.Address);
                
                if (!string.IsNullOrEmpty(item.tertiaryEmailAddress?.Address))
                    mapiContact.ElectronicAddresses.Email3 = new MapiContactElectronicAddress(item.tertiaryEmailAddress.Address);

                // Phone numbers
                if (!string.IsNullOrEmpty(item.mobilePhone))
                    mapiContact.Telephones.MobileTelephoneNumber = item.mobilePhone;
                
                if (item.businessPhones != null)
                {
                    // Empty entries are dropped first, so the first two non-empty business numbers
                    // fill the two business slots and any further ones are ignored.
                    var businessPhones = item.businessPhones.Where(p => !string.IsNullOrEmpty(p)).ToList();
                    if (businessPhones.Count > 0)
                        mapiContact.Telephones.BusinessTelephoneNumber = businessPhones[0];
                    if (businessPhones.Count > 1)
                        mapiContact.Telephones.Business2TelephoneNumber = businessPhones[1];
                }

                // Birthday - set in Events property
                if (item.birthday.HasValue)
                {
                    try
                    {
                        // Boxing a nullable value stores its underlying value, so the type tests
                        // below see a plain DateTime or DateTimeOffset. Any other type falls back
                        // to parsing its string form.
                        object birth = item.birthday;
                        DateTime safeBirthday = DateTime.MinValue;

                        if (birth is DateTime dt)
                        {
                            safeBirthday = dt;
                        }
                        else if (birth is DateTimeOffset dto)
                        {
                            safeBirthday = dto.DateTime;
                        }
                        else if (birth is not null && DateTime.TryParse(birth.ToString(), out var parsed))
                        {
                            safeBirthday = parsed;
                        }

                        // Values that fail to parse stay at MinValue. They, and anything outside
                        // the range from the FILETIME epoch to 150 years ahead, are skipped
                        // without a log entry.
                        if (safeBirthday > new DateTime(1601, 1, 1) && safeBirthday <= DateTime.Now.AddYears(150))
                        {
                            mapiContact.Events.Birthday = safeBirthday;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.WriteLog($"[Birthday Error]: {ex.Message}", 508, "SaveContactsToPstFolder");
                    }
                }

                // Additional phones from phones array
                if (item.phones != null)
                {
                    foreach (var phone in item.phones)
                    {
                        if (!string.IsNullOrEmpty(phone.Number))
                        {
                            // Matching uses a lower-cased substring test checked in this order, so
                            // "businessMobile" becomes "businessmobile" and is stored as the
                            // mobile number. These entries run after mobilePhone and
                            // businessPhones: mobile and home types overwrite earlier values,
                            // while business or work types only fill an empty business slot.
                            string phoneType = phone.Type?.ToLower() ?? "";
                            if (phoneType.Contains("mobile"))
                                mapiContact.Telephones.MobileTelephoneNumber = phone.Number;
                            else if (phoneType.Contains("business") || phoneType.Contains("work"))
                            {
                                if (string.IsNullOrEmpty(mapiContact.Telephones.BusinessTelephoneNumber))
                                    mapiContact.Telephones.BusinessTelephoneNumber = phone.Number;
                                else if (string.IsNullOrEmpty(mapiContact.Telephones.Business2TelephoneNumber))
                                    mapiContact.Telephones.Business2TelephoneNumber = phone.Number;
                            }
                            else if (phoneType.Contains("home"))
                                mapiContact.Telephones.HomeTelephoneNumber = phone.Number;
                        }
                    }
                }

                fileProgressStatusService.Write(m_fileProgressStatus, false);

                // Personal notes
                if (!string.IsNullOrEmpty(item.personalNotes))
                    mapiContact.Body = item.personalNotes;

                // Physical addresses - Create new address object
                var homeAddress = new MapiContactPhysicalAddress();
                // Only the first postal address is copied, always into the home slot, and an empty
                // address object is still assigned when there is none.
                var postalAddress = item.postalAddresses?.FirstOrDefault();
                
                if (postalAddress != null)
                {
                    if (!string.IsNullOrEmpty(postalAddress.street))
                        homeAddress.Street = postalAddress.street;
                    if (!string.IsNullOrEmpty(postalAddress.city))
                        homeAddress.City = postalAddress.city;
                    if (!string.IsNullOrEmpty(postalAddress.state))
                        homeAddress.StateOrProvince = postalAddress.state;
                    if (!string.IsNullOrEmpty(postalAddress.postalCode))
                        homeAddress.PostalCode = postalAddress.postalCode;
                    if (!string.IsNullOrEmpty(postalAddress.countryOrRegion))
                        homeAddress.Country = postalAddress.countryOrRegion;
                }
                
                if (mapiContact.PhysicalAddresses != null)
                    mapiContact.PhysicalAddresses.HomeAddress = homeAddress;

                // Add to target PST folder with proper message class
                if (targetPstFolder != null)
                {
                    // Set just before the add so that the stored item is typed as a contact.
                    mapiContact.MessageClass = "IPM.Contact";
                    targetPstFolder.AddMapiMessageItem(mapiContact);
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Contact Item Error]: {ex.Message}", 578, "SaveContactsToPstFolder");
            }

            try
            {
                // FileId takes the given name when it has text, else the surname, else "contact",
                // so every history entry gets a non-null label. The previous item's record is
                // closed first, as CEML does, so no record is left running.
                fileProgressStatusService.Write(m_fileProgressStatus, true);
                m_fileProgressStatus.FileId = string.IsNullOrEmpty(item.givenName?.ToString()) ? item.surname ?? "contact" : item.givenName.ToString();
                // Ends each item at the full count, replacing the running index set at the top of
                // the loop, so every history entry shows the folder's total.
                m_fileProgressStatus.UploadedBytes = contacts.Count.ToString();
                fileProgressStatusService.Write(m_fileProgressStatus, false);
                m_HistorySave.Add(m_fileProgressStatus);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Once m_stop is set, it returns true without querying again. Otherwise it asks the execution
    /// handler for the job status, and only Stop or Cancel latch the flag.
    /// </summary>
    private bool CheckUserStopStatus(string user, LogGenerator logger)
    {
        if (m_stop) return true;
        try
        {
            var status = m_objExecutionHandler.GetCurrentJobStatus();
            if (status == StatusEnum.Stop || status == StatusEnum.Cancel)
            {
                m_stop = true;
                logger.WriteLog("Stopped by user", 601, "CheckUserStopStatus");
                // Marks this user's pst mapping as cancelled under the job id, then writes the
                // stopped status into the shared progress object.
                objMappingService.UpdateStatus(m_jobid, user, TypeEnum.pst, StatusEnum.Cancel, "stopped by user");
                m_fileProgressStatus.Status = "User Stopped";
                fileProgressStatusService.Write(m_fileProgressStatus, false);
                return true;
            }
        }
        catch (Exception ex)
        {
            logger.WriteLog($"[Stop Check Error]: {ex.Message}", 610, "CheckUserStopStatus");
        }
        // Reached when the status is neither Stop nor Cancel, or when the query threw; the result
        // is false unless m_stop was set in the meantime.
        return m_stop;
    }
}
