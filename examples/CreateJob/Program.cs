// Example: saves a backup job the way the desktop program's Create step does (its wizard cannot
// run here), then prints the job's id for "Backend <jobId>".
//
//   CreateJob <name> <destination> <.pst|.eml|.msg|.pdf> <tenantId> <clientId> <clientSecret> [mail] [onedrive] [sites]
//
// Every user of the tenant is selected for the mail and OneDrive kinds, every site for sites.
using CommonAPI;
using LocalOprations;
using MOCommunicator;

if (args.Length < 7)
{
    Console.WriteLine("Usage: CreateJob <name> <destination> <.pst|.eml|.msg|.pdf> <tenantId> <clientId> <clientSecret> [mail] [onedrive] [sites]");
    return 1;
}

var kinds = args.Skip(6).ToHashSet(StringComparer.OrdinalIgnoreCase);
var credential = new Credential { TenantId = args[3], ClientId = args[4], ClientSecret = args[5] };

// Account step: the token proves the account, the default domain names it.
string error = "";
string token = new TokkenHandler(credential.TenantId, credential.ClientId, credential.ClientSecret).GetToken(ref error);
if (!string.IsNullOrEmpty(error))
{
    Console.WriteLine("The account was not verified: " + error);
    return 1;
}
credential.Domain = new OtherOpearations().GetDomainName(token, ref error);

// Selection step: the tenant's users and sites.
List<Items> users = new UserOperations().GetUsers(token, ref error)
    .Select(u => new Items { Id = u.Id, Name = u.DisplayName, isSelected = true }).ToList();
List<Items> sites = kinds.Contains("sites")
    ? new SitesOperations().GetSites(token, ref error, new LogGenerator("CreateJob", ""))
        .Select(s => new Items { Id = s.Id, Name = s.Name, isSelected = true }).ToList()
    : new List<Items>();

var job = new Job
{
    Id = Guid.NewGuid().ToString(),
    Name = args[0],
    DestinationPath = args[1],
    BackupFormat = args[2],
    SourceCredential = credential,
    isMailBoxSelected = kinds.Contains("mail"),
    isEmailSelected = kinds.Contains("mail"),
    isContactsSelected = kinds.Contains("mail"),
    isCalendarSelected = kinds.Contains("mail"),
    isTasksSelected = kinds.Contains("mail"),
    isOneDriveSelected = kinds.Contains("onedrive"),
    isDriveSelected = kinds.Contains("onedrive"),
    isSitesSelected = kinds.Contains("sites"),
};

// Create step: the job, its credentials and its mapping, each item under the kind the wizard
// writes.
var mapping = new List<Items>();
if (job.isMailBoxSelected)
    mapping.AddRange(users.Select(u => new Items { Id = u.Id, Name = u.Name, isSelected = true, Type = TypeEnum.MailBox_Online.ToString() }));
if (job.isOneDriveSelected)
    mapping.AddRange(users.Select(u => new Items { Id = u.Id, Name = u.Name, isSelected = true, Type = TypeEnum.OneDrive_Online.ToString() }));
mapping.AddRange(sites.Select(s => { s.Type = TypeEnum.SharePoint_Online.ToString(); return s; }));

new XmlJobStorageService().SaveJob(job);
new XmlJobCredentialStorageService().SaveCredentials(job.Id, credential, null);
new XmlUserMappingService().Write(job.Id, mapping);
new JobsOverviewOperations().SaveIntValue(1);

Console.WriteLine(job.Id);
return 0;
