/*
 * Runs a five-step wizard that builds one backup job: account, backup selection, scheduling,
 * configuration, then review and create. Commands bound from the view call NextStep and
 * BackOrCancel, which move CurrentStepNumber, and setting it refreshes the button texts and step
 * markers. Saved credentials from a CredentialXmlRepository fill Accounts. SaveAccount gets a
 * token and a domain before it stores a new credential. Handlers write job settings both to the
 * static CJobConfig.jobDetails and to the reusable Draft. On step 5, CreateJob rebuilds Draft
 * through RefreshDraft, validates it and hands a clone to the host, then NextStep clears the
 * shared state for the next run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using Solrevo.Office365Backup.Models;
using Solrevo.Office365Backup.Views;

namespace Solrevo.Office365Backup.ViewModels
{
    public sealed class CreateBackupJobViewModel : ViewModelBase
    {
        /// <summary>
        /// Host callbacks. showDashboard runs on Cancel at step 1, showBackupJobs runs from the
        /// job-created popup, and addCreatedJob receives a clone of Draft in CreateJob.
        /// </summary>
        private readonly Action showDashboard;
        private readonly Action showBackupJobs;
        private readonly Action<CreateBackupJobDraft> addCreatedJob;

        /// <summary>
        /// Set by CreateJob when a job passes validation, and cleared by NextStep right after
        /// saving. While it is true, CreateJob refuses to create another job.
        /// </summary>
        private bool isJobCreated;
        /// <summary>
        /// Backing field for JobName. RefreshDraft reads this field directly when it copies the
        /// name into CJobConfig.jobDetails.
        /// </summary>
        private string jobName;
        private string localPath;
        private Job m_objObj;
        public BackupOptionsStepViewModel back;

        private bool isAccountPopupVisible;
        private bool isConnectionVerified;
        private bool isBackupTypePopupVisible;
        private bool isJobCreatedPopupVisible;
        private bool isSharePointDataSelectionVisible;
        private bool isMicrosoft365DataSelectionVisible;

        public Microsoft365DataSelectionStepViewModel micro;

        /// <summary>
        /// Bound to the account popup's input fields. verification and SaveAccount read all three,
        /// and SaveAccount empties them after a successful save.
        /// </summary>
        public string TenantId { get => tenantId; set { tenantId = value; OnPropertyChanged(nameof(TenantId)); } }
        public string ClientId { get => clientId; set { clientId = value; OnPropertyChanged(nameof(ClientId)); } }
        public string ClientSecret { get => clientSecret; set { clientSecret = value; OnPropertyChanged(nameof(ClientSecret)); } }

        /// <summary>
        /// The defaults match the preselected backup type card. Both strings are compared
        /// literally, against "SharePoint" and "Selective", throughout the class.
        /// </summary>
        private string selectedBackupSource = "Microsoft 365";
        private string selectedBackupType = "Complete";
        private string tenantId;
        private string clientId;
        private string clientSecret;
        private string DomainAccount;
        /// <summary>
        /// Starts on step 1. NextStep and BackOrCancel keep it in the 1 to 5 range that the Steps
        /// collection numbers.
        /// </summary>
        private int currentStepNumber = 1;

        /// <summary>
        /// Wires every command, builds the step list, loads saved accounts from history and creates
        /// the step view models. An error while loading is shown in a message box, and construction
        /// still finishes.
        /// </summary>
        public CreateBackupJobViewModel(
            Action showDashboard,
            Action showBackupJobs,
            Action<CreateBackupJobDraft> addCreatedJob)
        {
            // Any exception that escapes the inner blocks is caught here and dropped, so the
            // constructor always returns an instance.
            try
            {
                this.showDashboard = showDashboard;
                this.showBackupJobs = showBackupJobs;
                this.addCreatedJob = addCreatedJob;

                // Both navigation commands route through the step logic. The same command does
                // Back or Cancel, and Next or Create, depending on CurrentStepNumber.
                BackOrCancelCommand = new RelayCommand(BackOrCancel);
                NextCommand = new RelayCommand(NextStep);
                ShowAccountPopupCommand = new RelayCommand(() =>
                {
                    // Opening the popup resets the verification flag.
                    IsConnectionVerified = false;
                    IsAccountPopupVisible = true;
                });
                // Closing the popup keeps whatever was typed, because only a successful save
                // clears the fields.
                CloseAccountPopupCommand = new RelayCommand(() => IsAccountPopupVisible = false);
                // Verification only reports the result. SaveAccount asks for a token again and
                // does not depend on this check.
                VerifyCredentialsCommand = new RelayCommand(verification);
                SaveAccountCommand = new RelayCommand(SaveAccount);
                CloseBackupTypePopupCommand = new RelayCommand(() => IsBackupTypePopupVisible = false);
                CloseJobCreatedPopupCommand = new RelayCommand(() => IsJobCreatedPopupVisible = false);
                // Used from the job-created popup. It hides the popup before handing navigation to
                // the host.
                GoToBackupJobsCommand = new RelayCommand(() =>
                {
                    IsJobCreatedPopupVisible = false;
                    showBackupJobs();
                });
                OpenHelpCommand = new RelayCommand(ExecuteOpenHelp);
                // The command takes the clicked BackupTypeOption as its parameter.
                // SelectBackupType ignores null.
                SelectBackupTypeCommand = new RelayCommand<BackupTypeOption>(SelectBackupType);
                ContinueBackupTypeCommand = new RelayCommand(() =>
                {
                    IsBackupTypePopupVisible = false;
                    // The selective flag is pushed into both selection panels before one is shown.
                    // Any source other than "SharePoint" shows the Microsoft 365 panel.
                    bool isSelective = SelectedBackupType == "Selective";
                    if (SharePointDataSelection != null)
                        SharePointDataSelection.IsSelectiveBackup = isSelective;
                    if (Microsoft365DataSelection != null)
                        Microsoft365DataSelection.IsSelectiveBackup = isSelective;
                    if (SelectedBackupSource == "SharePoint")
                    {
                        IsSharePointDataSelectionVisible = true;
                        IsMicrosoft365DataSelectionVisible = false;
                        return;
                    }

                    IsMicrosoft365DataSelectionVisible = true;
                    IsSharePointDataSelectionVisible = false;
                });

                // Numbers 1 to 5 line up with CurrentStepNumber. Only step 1 starts as current,
                // and RefreshSteps recomputes the flags on every step change.
                Steps = new ObservableCollection<CreateJobStep>
                {
                    new(1, "Job & Account", true),
                    new(2, "Backup Selection", false),
                    new(3, "Scheduling", false),
                    new(4, "Configuration", false),
                    new(5, "Review & Create", false)
                };

                // Accounts is created before the repository read, so it is non-null even when
                // loading fails.
                RemoveAccountCommand = new RelayCommand<TenantAccountOption>(RemoveAccount);
                AccountSelectedCommand = new RelayCommand<TenantAccountOption>(OnAccountSelected);
                Accounts = new ObservableCollection<TenantAccountOption>();

                try
                {
                    // Every repository in this class is built with EnumDomainRole.Undefined.
                    var repo = new CredentialXmlRepository(EnumDomainRole.Undefined);
                    // Only history is read at construction. ReadAccount also reads the active
                    // entries.
                    List<Credential>? credentials = repo.ReadAllHistory();
                    // A null or empty history leaves Accounts empty, and NextStep then stops at
                    // the credentials check.
                    if (credentials != null && credentials.Count > 0)
                    {
                        foreach (var credential in credentials)
                        {
                            // jobDetails is created lazily here and in the other handlers that
                            // write to it.
                            if (CJobConfig.jobDetails == null)
                                CJobConfig.jobDetails = new Job();
                            // SourceCredential is overwritten on each pass, so after the loop it
                            // holds the last history entry's tenant and client ids. Domain is not
                            // copied into it.
                            CJobConfig.jobDetails.SourceCredential = new Credential
                            {
                                TenantId = credential.TenantId,
                                ClientId = credential.ClientId,
                                ClientSecret = credential.ClientSecret
                            };
                            DomainAccount = credential.Domain;
                            // History entries show zero counts and the load time, not stored
                            // values, and none is selected here.
                            Accounts.Add(new TenantAccountOption(credential.Domain, "0", "0", "0", "0", System.DateTime.Now.ToString("dd MMM yyyy hh:mm tt"), false));
                        }
                    }

                    // The Complete card starts selected, which matches the default
                    // selectedBackupType of "Complete". SelectBackupType later maps a card by its
                    // title prefix.
                    BackupTypes = new ObservableCollection<BackupTypeOption>
                    {
                        new("Complete Backup",
                            "Back up all available data from the selected source.",
                            "Recommended for first-time or full backup.",
                            "/Images/COMPLETE BACKUP.png",
                            true),
                        new("Selective Backup",
                            "Choose specific folders, files, sites, or items to back up.",
                            "You will select the data in the next step.",
                            "/Images/SELECTIVE BACKUP.png",
                            false)
                    };

                    // The selection step reports the chosen source through this callback, which
                    // keeps SelectedBackupSource in step with it.
                    BackupSelection = new BackupSelectionStepViewModel(source => SelectedBackupSource = source);
                    SharePointDataSelection = new SharePointDataSelectionStepViewModel();
                    Microsoft365DataSelection = new Microsoft365DataSelectionStepViewModel();
                    BackupOptions = new BackupOptionsStepViewModel();
                    Destination = new DestinationStepViewModel();
                    Draft = new CreateBackupJobDraft();
                    // ReviewCreate is given the same Draft instance that RefreshDraft fills, so
                    // ReviewCreate.Refresh shows the values written there.
                    ReviewCreate = new ReviewCreateStepViewModel(Draft);
                    // Sets the step markers for step 1 before the view first binds.
                    RefreshSteps();
                }
                catch (Exception e)
                {
                    try
                    {
                        // The inner try guards against the message box itself failing.
                        System.Windows.MessageBox.Show(e.ToString());
                    }
                    catch (Exception)
                    {
                        
                    }
                }
                // Created after the loading block, so the toggle exists even when loading failed.
                ToggleSecretCommand = new RelayCommand(() =>
                {
                    IsPasswordVisible = !IsPasswordVisible;
                });

            }
            catch(Exception e)
            {

            }
        }

        /// <summary>
        /// Rebuilds the account list from the active entries followed by history, replacing the
        /// collection rather than clearing it. Errors are dropped without a message.
        /// </summary>
        public void ReadAccount()
        {
            Accounts = new ObservableCollection<TenantAccountOption>();
            try
            {
                var repo = new CredentialXmlRepository(EnumDomainRole.Undefined);
                // Active entries are read first so that they come before history in the combined
                // list.
                List<Credential>? active_accounts = repo.ReadAll();

                List<Credential>? old_accounts = repo.ReadAllHistory();
                // Active entries come first, then history, with no de-duplication here. ReadAll
                // must return a list for Concat to run.
                List<Credential>? credentials = active_accounts.Concat(old_accounts).ToList();
                // The combined list is never null once Concat has run, so only the count check
                // decides here.
                if (credentials != null && credentials.Count > 0)
                {
                    foreach (var credential in credentials)
                    {
                        if (CJobConfig.jobDetails == null)
                            CJobConfig.jobDetails = new Job();
                        CJobConfig.jobDetails.SourceCredential = new Credential
                        {
                            TenantId = credential.TenantId,
                            ClientId = credential.ClientId,
                            ClientSecret = credential.ClientSecret
                        };
                        DomainAccount = credential.Domain;
                        Accounts.Add(new TenantAccountOption(credential.Domain, "0", "0", "0", "0", System.DateTime.Now.ToString("dd MMM yyyy hh:mm tt"), false));
                        // Each pass resets SourceCredential to the first combined entry. For
                        // example, active [A] and history [A, B] give list rows A, A, B with the
                        // first row selected, and SourceCredential holds A.
                        CJobConfig.jobDetails.SourceCredential = credentials[0];
                    }
                    // After a reload the first account is always the selected one.
                    Accounts[0].IsSelected = true;
                }
            }
            catch (Exception e)
            {

            }
        }

        public string JobName
        {
            get => jobName;
            set
            {
                jobName = value;
                OnPropertyChanged(nameof(JobName));
            }
        }

        /// <summary>
        /// Opens the help page from the application's base directory in a modal GuidHelper window
        /// owned by the main window. All errors are ignored.
        /// </summary>
        private void ExecuteOpenHelp()
        {
            try
            {
               
                string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "document.html");
                if (!System.IO.File.Exists(filePath))
                    return;

                // The dialog is created through the dispatcher so it runs on the UI thread. Help
                // does nothing if the file is missing.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    GuidHelper dialog = new GuidHelper(filePath)
                    {
                        Owner = Application.Current.MainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    dialog.ShowDialog();
                });
            }
            catch (Exception e)
            {
            }
        }

        public string Version => "Version 2.1.0";

        public string Copyright => "© 2026 Solrevo Software";


        /// <summary>
        /// Setting the step refreshes the button texts, the validation message and the step
        /// markers. The value itself is not range checked; NextStep and BackOrCancel keep it
        /// within 1 to 5.
        /// </summary>
        public int CurrentStepNumber { get => currentStepNumber; set { currentStepNumber = value; OnPropertyChanged(nameof(CurrentStepNumber)); OnPropertyChanged(nameof(BackButtonText)); OnPropertyChanged(nameof(NextButtonText)); OnPropertyChanged(nameof(ValidationMessage)); RefreshSteps(); } }
        /// <summary>
        /// The CurrentStepNumber setter raises this property's change, so the label flips when the
        /// step moves to or from 1.
        /// </summary>
        public string BackButtonText => CurrentStepNumber == 1 ? "Cancel" : "Back";
        /// <summary>
        /// Compared only with "SharePoint". Any other value takes the Microsoft 365 path in
        /// ContinueBackupType and RefreshDraft.
        /// </summary>
        public string SelectedBackupSource
        {
            get => selectedBackupSource;
            set
            {
                selectedBackupSource = value;
                OnPropertyChanged(nameof(SelectedBackupSource));
            }
        }
        /// <summary>
        /// SelectBackupType sets only "Complete" or "Selective". RefreshDraft derives BackupMode
        /// from "Complete" and the CJobConfig flags from "Selective", so for those two values the
        /// two stay consistent.
        /// </summary>
        public string SelectedBackupType
        {
            get => selectedBackupType;
            set
            {
                selectedBackupType = value;
                OnPropertyChanged(nameof(SelectedBackupType));
            }
        }
        /// <summary>
        /// On step 5, Next becomes Create, and NextStep then calls CreateJob instead of advancing.
        /// </summary>
        public string NextButtonText => CurrentStepNumber == 5 ? "Create" : "Next";

        /// <summary>
        /// Computed on every read and not cached. It relies on Destination and BackupOptions having
        /// been created in the constructor.
        /// </summary>
        public string ValidationMessage
        {
            get
            {
                // Returns null when the job is valid. The order of checks decides which single
                // message is shown.
                if (string.IsNullOrWhiteSpace(JobName))
                    return "Enter a job name before creating the backup job.";
                // Whitespace-only paths count as missing, the same way whitespace-only job names
                // do.
                if (string.IsNullOrWhiteSpace(Destination.BackupPath))
                    return "Choose a backup destination path.";
                // For example, no mailbox format and no file format selected gives this message.
                // One selected entry in either list is enough to pass.
                if (!BackupOptions.MailboxFormats.Any(format => format.IsSelected) &&
                    !BackupOptions.FileFormats.Any(format => format.IsSelected))
                    return "Select at least one output format.";
                return null;
            }
        }

        public bool IsAccountPopupVisible
        {
            get { return isAccountPopupVisible; }
            set
            {
                isAccountPopupVisible = value;
                OnPropertyChanged(nameof(IsAccountPopupVisible));
            }
        }

        /// <summary>
        /// Only a successful verification sets this to true. Opening the popup and a successful
        /// save both clear it, and SaveAccount does not read it.
        /// </summary>
        public bool IsConnectionVerified
        {
            get { return isConnectionVerified; }
            set
            {
                isConnectionVerified = value;
                OnPropertyChanged(nameof(IsConnectionVerified));
            }
        }

        public bool IsBackupTypePopupVisible
        {
            get { return isBackupTypePopupVisible; }
            set
            {
                isBackupTypePopupVisible = value;
                OnPropertyChanged(nameof(IsBackupTypePopupVisible));
            }
        }

        public bool IsJobCreatedPopupVisible
        {
            get { return isJobCreatedPopupVisible; }
            set
            {
                isJobCreatedPopupVisible = value;
                OnPropertyChanged(nameof(IsJobCreatedPopupVisible));
            }
        }

        /// <summary>
        /// ContinueBackupType turns this panel or the Microsoft 365 panel on, never both. NextStep,
        /// BackOrCancel and CreateJob turn both off.
        /// </summary>
        public bool IsSharePointDataSelectionVisible
        {
            get { return isSharePointDataSelectionVisible; }
            set
            {
                isSharePointDataSelectionVisible = value;
                OnPropertyChanged(nameof(IsSharePointDataSelectionVisible));
            }
        }

        public bool IsMicrosoft365DataSelectionVisible
        {
            get { return isMicrosoft365DataSelectionVisible; }
            set
            {
                isMicrosoft365DataSelectionVisible = value;
                OnPropertyChanged(nameof(IsMicrosoft365DataSelectionVisible));
            }
        }

        public ObservableCollection<CreateJobStep> Steps { get; }
        /// <summary>
        /// Has a setter because ReadAccount swaps in a new collection.
        /// </summary>
        public ObservableCollection<TenantAccountOption> Accounts { get; set; }
        public ObservableCollection<BackupTypeOption> BackupTypes { get; }
        /// <summary>
        /// One Draft is reused for every job. CreateJob passes on clones, and reset clears its
        /// schedule fields.
        /// </summary>
        public CreateBackupJobDraft Draft { get; }
        public BackupSelectionStepViewModel BackupSelection { get; }
        public SharePointDataSelectionStepViewModel SharePointDataSelection { get; }
        public Microsoft365DataSelectionStepViewModel Microsoft365DataSelection { get; }
        public BackupOptionsStepViewModel BackupOptions { get; }
        public DestinationStepViewModel Destination { get; }
        public ReviewCreateStepViewModel ReviewCreate { get; }

        public ICommand BackOrCancelCommand { get; }
        public ICommand OpenHelpCommand { get; set; }
        public ICommand NextCommand { get; }
        public ICommand ShowAccountPopupCommand { get; }
        public ICommand CloseAccountPopupCommand { get; }
        public ICommand VerifyCredentialsCommand { get; }
        public ICommand SaveAccountCommand { get; }
        public ICommand CloseBackupTypePopupCommand { get; }
        public ICommand SelectBackupTypeCommand { get; }
        public ICommand ContinueBackupTypeCommand { get; }
        public ICommand CloseJobCreatedPopupCommand { get; }
        public ICommand GoToBackupJobsCommand { get; }

        /// <summary>
        /// Handles Next or Create for the current step. Because the method is async void, every
        /// exception ends in the empty catch below, and the step stays where it was.
        /// </summary>
        private async void NextStep()
        {
            try
            {
                if (CurrentStepNumber == 5)
                {
                    // CreateJob validates and gives the job its id; a refused job is neither saved
                    // nor scheduled, and the wizard stays on step 5 with its selections.
                    CreateJob();
                    if (!isJobCreated)
                        return;
                    // BackupOptions.trigger runs only after CreateJob has accepted the job.
                    BackupOptions.trigger();
                    // The flag is cleared right after saving, so each Create press on step 5
                    // goes through the validation check again.
                    isJobCreated = false;
                    IsJobCreatedPopupVisible = true;
                    // After creation, the shared CJobConfig.jobDetails and the step view models
                    // are cleared so the next run of the wizard starts empty. jobDetails is
                    // reached through the type, so it outlives this view model.
                    CJobConfig.jobDetails.DestinationPath = null;
                    // Destination and both selection models are reset, and the Microsoft 365
                    // selection reloads its users and reinitializes so that the next wizard run
                    // starts from fresh lists.
                    Destination.Reset();
                    Microsoft365DataSelection.GetUsers();
                    Microsoft365DataSelection.Initialize();
                    // Clears only the Draft's schedule fields. The other Draft values are
                    // overwritten by the next RefreshDraft.
                    reset();
                    SharePointDataSelection.reset();
                    Microsoft365DataSelection.reset();
                    CJobConfig.jobDetails.OneDriveUsersList = null;
                    CJobConfig.jobDetails.MailBoxUsersList = null;
                    CJobConfig.jobDetails.SitesList = null;
                    CJobConfig.jobDetails.isDriveSelected = false;
                    CJobConfig.jobDetails.isMailBoxSelected = false;
                    CJobConfig.jobDetails.isSitesSelected = false;
                    return;
                }

                // On step 2 the data selection panel acts as a sub-view. Next from the panel moves
                // on to step 3, while Next without it opens the backup type popup first. The panel
                // check has to come before the plain step 2 check.
                if (CurrentStepNumber == 2 && (IsSharePointDataSelectionVisible || IsMicrosoft365DataSelectionVisible))
                {
                    IsSharePointDataSelectionVisible = false;
                    IsMicrosoft365DataSelectionVisible = false;
                    CurrentStepNumber = 3;
                    return;
                }

                // From a plain step 2, the popup's Continue opens a data selection panel, and the
                // next Next press reaches the branch above.
                if (CurrentStepNumber == 2)
                {
                    IsBackupTypePopupVisible = true;
                    return;
                }

                // Steps 1, 3 and 4 fall through here. Step 2 and step 5 have already returned.
                if (CurrentStepNumber < 5)
                {
                    // These checks run for every step below 5, so the step 1 rules are checked
                    // again each time Next is pressed.
                    if (JobName == null || JobName == "")
                    {
                        MessageBox.Show("Enter Your Job Name", "Solrevo Office 365 Backup ", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // An empty list means no credential was saved or loaded, so selection is not
                    // checked until one exists.
                    if (Accounts == null || Accounts.Count == 0)
                    {
                        MessageBox.Show("Please add your credentials first!", "Solrevo Office 365 Backup ", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }


                    // At least one row must be marked selected. Which row it is does not matter
                    // for this check.
                    if (!Accounts.Any(x => x.IsSelected == true))
                    {
                        MessageBox.Show("Please Select Your Account ", "Solrevo Office 365 Backup ", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The site and user lists load only when leaving step 1. Returning to step 1
                    // and pressing Next loads them again.
                    if (CurrentStepNumber == 1)
                    {
                        LoadingWindow loadingWindow = new LoadingWindow();
                        loadingWindow.Show();
                        // Both selections load off the UI thread while a loading window shows.
                        // Awaiting keeps the step from advancing until loading ends. Exceptions
                        // fall into the surrounding catch, because this method is async void.
                        await Task.Run(async () =>
                        {
                            await SharePointDataSelection.Initialize();
                            Microsoft365DataSelection.Initialize();
                        });
                        loadingWindow.Close();
                    }
                    // The draft and review page are rebuilt before the destination check, so the
                    // review reflects current values even when the move is refused.
                    if (CurrentStepNumber == 4)
                    {
                        RefreshDraft();
                        ReviewCreate.Refresh();
                        // The check reads CJobConfig.jobDetails.DestinationPath, not
                        // Destination.BackupPath. A refused move stays on step 4 with the
                        // refreshed review.
                        if (CJobConfig.jobDetails.DestinationPath == null)
                        {
                            MessageBox.Show("Select Backup Path", "Solrevo Office 365 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // Advances by exactly one step, and the setter then refreshes the labels and
                    // markers.
                    CurrentStepNumber++;
                }
            }
            catch (Exception)
            {
        
            }
        }

        private bool _isPasswordVisible;

        /// <summary>
        /// Both the flag and its inverse raise changes, so views bound to either property update
        /// together.
        /// </summary>
        public bool IsPasswordVisible
        {
            get => _isPasswordVisible;
            set
            {
                _isPasswordVisible = value;
                OnPropertyChanged(nameof(IsPasswordVisible));
                OnPropertyChanged(nameof(IsPasswordHidden));
            }
        }

        public bool IsPasswordHidden => !IsPasswordVisible;

        public ICommand ToggleSecretCommand { get; }
        /// <summary>
        /// Checks the entered tenant, client and secret by asking TokkenHandler for a token. Blank
        /// fields return silently, and an empty token shows the failure message whatever the error
        /// code holds.
        /// </summary>
        private void verification()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(TenantId) ||
                    string.IsNullOrWhiteSpace(ClientId) ||
                    string.IsNullOrWhiteSpace(ClientSecret))
                {
                    return;
                }

                var repo = new CredentialXmlRepository(EnumDomainRole.Undefined);

                var tokenHandler = new TokkenHandler(TenantId, ClientId, ClientSecret, null);
                string errorCode = "";
                string verifiedToken = tokenHandler.GetToken(ref errorCode);
                // An empty token is treated as failure. errorCode is not consulted here.
                if (string.IsNullOrEmpty(verifiedToken) || verifiedToken == "") 
                {
                    System.Windows.MessageBox.Show(
                           "Your credentials could not be verified. Please check your details and try again.",
                           "Solrevo Office 365 Backup",
                           MessageBoxButton.OK,
                           MessageBoxImage.Warning);
                }
                else
                {
                    // The flag is set before the message box, so the view can show the verified
                    // state behind the dialog.
                    IsConnectionVerified = true;
                    System.Windows.MessageBox.Show(
                     "You are verified successfully.",
                     "Solrevo Office 365 Backup",
                     MessageBoxButton.OK,
                     MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString(), "Solrevo Office 365 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Saves a new tenant account once a token and its domain have been obtained. The
        /// credential is written to the repository and added to the list as the selected row, and
        /// the popup closes only when every step succeeds.
        /// </summary>
        private void SaveAccount()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(TenantId) ||
                    string.IsNullOrWhiteSpace(ClientId) ||
                    string.IsNullOrWhiteSpace(ClientSecret))
                {
                    return;
                }

                var repo = new CredentialXmlRepository(EnumDomainRole.Undefined);
                var tokenHandler = new TokkenHandler(TenantId, ClientId, ClientSecret, null);
                string errorCode = "";
                // A fresh token is requested even if verification already succeeded, because the
                // domain lookup below needs it.
                string verifiedToken = tokenHandler.GetToken(ref errorCode);
                // A failed save is silent: empty fields, a token error, a domain lookup error or
                // an empty domain all return without a message, and the popup stays open.
                if (!string.IsNullOrEmpty(errorCode))
                {
                    return;
                }

                // jobDetails is created on demand, because the constructor only creates it when
                // history has entries.
                if (CJobConfig.jobDetails == null)
                    CJobConfig.jobDetails = new Job();

                var credential = new Credential
                {
                    TenantId = TenantId,
                    ClientId = ClientId,
                    ClientSecret = ClientSecret
                };

                // errorCode is still empty at this point, because a token error has already
                // returned. Any value it holds after this call comes from the domain lookup.
                string Domain = new OtherOpearations().GetDomainName(verifiedToken, ref errorCode);

                if (!string.IsNullOrEmpty(errorCode))
                {
                    return;
                }
                // A lookup that reports no error but returns no domain is still refused, since the
                // domain keys both the list row and the duplicate check.
                if (string.IsNullOrEmpty(Domain))
                {

                    return;
                }

                // Duplicates are detected by domain, ignoring case. The same tenant added with
                // other app credentials is rejected.
                if (Accounts != null && Accounts.Any(x => x.Tenant != null && x.Tenant.Equals(Domain, System.StringComparison.OrdinalIgnoreCase)))
                {
                    System.Windows.MessageBox.Show($" Domain ('{Domain}') already added please check it", "Solrevo Office 365 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Domain is filled only now, after the duplicate check, so a rejected credential
                // never reaches jobDetails or the store.
                credential.Domain = Domain;
                CJobConfig.jobDetails.SourceCredential = credential;
                // The credential is written as active and also to history. History is what the
                // constructor and OnAccountSelected read back.
                repo.WriteActive(credential);
                repo.WriteHistory(credential);

                // Accounts can only be null if a caller assigns it. In that case the credential is
                // still stored but not listed.
                if (Accounts != null)
                {
                    foreach (var account in Accounts)
                    {
                        // Only the newly added account is left selected.
                        account.IsSelected = false;
                    }

                    Accounts.Add(new TenantAccountOption(
                        Domain,
                        "0",
                        "0",
                        "0",
                        "0",
                        System.DateTime.Now.ToString("dd MMM yyyy hh:mm tt"),
                        true));
                }

                // The input fields are cleared only after a successful save, so a failed attempt
                // keeps what was typed.
                TenantId = string.Empty;
                ClientId = string.Empty;
                ClientSecret = string.Empty;
                IsConnectionVerified = false;
                IsAccountPopupVisible = false;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString(), "Solrevo Office 365 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Makes the chosen list row the active credential by finding its entry in history and
        /// writing it back as active and into jobDetails. A null row does nothing.
        /// </summary>
        private void OnAccountSelected(TenantAccountOption? selectedAccount)
        {
            if (selectedAccount == null)
                return;

            try
            {
                var repo = new CredentialXmlRepository(EnumDomainRole.Undefined);
                // List entries carry the domain in Tenant, so the lookup matches on either domain
                // or tenant id.
                var selectedCredential = repo.ReadAllHistory()
                    .FirstOrDefault(x => x.Domain.Equals(selectedAccount.Tenant, System.StringComparison.OrdinalIgnoreCase) ||
                                          x.TenantId.Equals(selectedAccount.Tenant, System.StringComparison.OrdinalIgnoreCase));

                // When no history entry matches, the active credential and jobDetails keep their
                // previous values, and no message is shown.
                if (selectedCredential != null)
                {
                    repo.WriteActive(selectedCredential);
                    if (CJobConfig.jobDetails == null)
                        CJobConfig.jobDetails = new Job();
                    CJobConfig.jobDetails.SourceCredential = selectedCredential;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString(), "Solrevo Office 356 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Removes a row from the list and its first matching history entry by domain, ignoring
        /// case. The active entry written by WriteActive is not removed here.
        /// </summary>
        private void RemoveAccount(TenantAccountOption? accountToRemove)
        {
            if (accountToRemove == null)
                return;

            try
            {
                var repo = new CredentialXmlRepository(EnumDomainRole.Undefined);
                // The entry leaves the list before the store is touched. A failure below still
                // leaves it removed from view.
                Accounts.Remove(accountToRemove);
                var credConvert = new Credential();
                credConvert.Domain = accountToRemove.Tenant;
                List<Credential> credentials = repo.ReadAllHistory();
                var credentialToRemove = credentials.FirstOrDefault(x => x.Domain.Equals(accountToRemove.Tenant, System.StringComparison.OrdinalIgnoreCase));
                if (credentialToRemove != null)
                {
                    credentials.Remove(credentialToRemove);
                    // Only the first history entry with this domain is removed. A second entry
                    // with the same domain stays and returns on the next load.
                    repo.RemoveHistory(credentialToRemove);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString(), "Solrevo Office 356 Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Matches domains exactly and with case. A domain that differs only in case returns false
        /// here, while SaveAccount's duplicate check treats it as already added.
        /// </summary>
        public bool checkAccount(string Domain)
        {
            if (Accounts != null && Accounts.Any(c => c.Tenant == Domain))
                return true;

            return false;
        }

        /// <summary>
        /// Validates the current draft and hands a clone to the host, then returns the wizard to
        /// step 1. The caller checks isJobCreated to learn whether a job was accepted.
        /// </summary>
        private void CreateJob()
        {
          
            // RefreshDraft also gives jobDetails a new Guid id, so the id a created job keeps is
            // the one assigned in this call.
            RefreshDraft();
            ReviewCreate.Refresh();
            // A non-null ValidationMessage blocks creation. Raising the change lets the view show
            // the message.
            if (isJobCreated || ValidationMessage != null)
            {
                OnPropertyChanged(nameof(ValidationMessage));
                return;
            }
            // A clone is passed rather than Draft itself, because Draft is reused and cleared for
            // the next job.
            addCreatedJob(Draft.Clone());
            isJobCreated = true;
            IsJobCreatedPopupVisible = true;
            // Going back to step 1 clears the step markers through the CurrentStepNumber setter.
            // The panels and popup flags below are cleared so that step 2 starts plain next time.
            CurrentStepNumber = 1;
            IsSharePointDataSelectionVisible = false;
            IsMicrosoft365DataSelectionVisible = false;
            IsBackupTypePopupVisible = false;
            // Clearing the name means that a second Create press fails ValidationMessage until a
            // new name is entered.
            JobName = string.Empty;
        }

        public ICommand RemoveAccountCommand { get; set; }
        public ICommand AccountSelectedCommand { get; set; }

        /// <summary>
        /// Handles Back or Cancel, and keeps every exception away from the view.
        /// </summary>
        private void BackOrCancel()
        {
            try
            {
                // Back from an open data selection panel closes the panel and stays on step 2.
                if (CurrentStepNumber == 2 && (IsSharePointDataSelectionVisible || IsMicrosoft365DataSelectionVisible))
                {
                    IsSharePointDataSelectionVisible = false;
                    IsMicrosoft365DataSelectionVisible = false;
                    return;
                }

                // Cancel on the first step leaves the wizard without clearing any state.
                if (CurrentStepNumber == 1)
                {
                    showDashboard();
                    return;
                }

                // Going back from step 3 lands on a plain step 2 with no panel open, so Next opens
                // the backup type popup again.
                CurrentStepNumber--;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Marks the clicked card as the only selected one, maps it to "Complete" or "Selective",
        /// and sets the three CJobConfig source flags to match.
        /// </summary>
        private void SelectBackupType(BackupTypeOption backupType)
        {
            try
            {
                if (backupType == null)
                    return;

                // Compared by reference, so exactly one card ends selected even if two cards share
                // a title.
                foreach (BackupTypeOption option in BackupTypes)
                {
                    option.IsSelected = ReferenceEquals(option, backupType);
                }

                // Any title that does not start with "Complete" maps to "Selective".
                SelectedBackupType = backupType.Title.StartsWith("Complete", StringComparison.Ordinal)
                    ? "Complete"
                    : "Selective";
                if (SelectedBackupType == "Selective")
                {
                    // Selective turns on all three source flags. RefreshDraft sets the same flags
                    // again from SelectedBackupType, so the last call wins.
                    CJobConfig.jobDetails.MailselectiveBackup = true;
                    CJobConfig.jobDetails.OneDriveBackupBool = true;
                    CJobConfig.jobDetails.SharePointBool = true;
                }
                else
                {
                    CJobConfig.jobDetails.MailselectiveBackup = false;
                    CJobConfig.jobDetails.OneDriveBackupBool = false;
                    CJobConfig.jobDetails.SharePointBool = false;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Clears the schedule-related Draft fields after a job is created. Errors are ignored.
        /// </summary>
        private void reset()
        {
            try
            {
                Draft.Schedule = "";
                Draft.RunWindow = "";
                Draft.ActiveDays = "";
                Draft.StartDate = "";
                Draft.EndDate = "";
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Copies the wizard's current values into Draft and into CJobConfig.jobDetails, and
        /// derives the summary counts from the jobDetails user and site lists. It is called on Next
        /// from step 4 and again by CreateJob.
        /// </summary>
        private void RefreshDraft()
        {
            try
            {
                Draft.JobName = JobName;
                CJobConfig.jobDetails.Name = jobName;
                // Each call assigns a new id, so the id from the step 4 refresh is replaced at
                // Create.
                CJobConfig.jobDetails.Id = Guid.NewGuid().ToString();
                // AccountName comes from SourceCredential.Domain, which is set by SaveAccount,
                // ReadAccount and OnAccountSelected. The constructor's loop leaves it without a
                // domain.
                Draft.AccountName = CJobConfig.jobDetails.SourceCredential.Domain;
                // Only the first space-separated token of the start date is kept, which under the
                // current culture's DateTime format is the date part.
                Draft.BackupSource = BackupOptions.StartDate.ToString().Split(' ')[0];
                Draft.SourceType = SelectedBackupSource == "SharePoint"
                    ? BackupSourceType.SharePoint
                    : BackupSourceType.Microsoft365;
                Draft.BackupType = SelectedBackupType;
                // Any type other than "Complete" yields BackupMode.Selective.
                Draft.BackupMode = SelectedBackupType == "Complete"
                    ? BackupMode.Complete
                    : BackupMode.Selective;
                if (Draft.BackupType == "Selective")
                {
                    CJobConfig.jobDetails.MailselectiveBackup = true;
                    CJobConfig.jobDetails.OneDriveBackupBool = true;
                    CJobConfig.jobDetails.SharePointBool = true;
                }
                else
                {
                    CJobConfig.jobDetails.MailselectiveBackup = false;
                    CJobConfig.jobDetails.OneDriveBackupBool = false;
                    CJobConfig.jobDetails.SharePointBool = false;
                }
                // The method is always set to incremental, whatever the options hold.
                Draft.BackupMethod = "Incremental";
                Draft.MethodType = BackupMethodType.Incremental;
                // An unknown or null pattern falls back to Weekly.
                Draft.SchedulePattern = BackupOptions.SelectedSchedulePattern switch
                {
                    "Daily" => SchedulePatternType.Daily,
                    "Monthly" => SchedulePatternType.Monthly,
                    "Yearly" => SchedulePatternType.Yearly,
                    _ => SchedulePatternType.Weekly
                };
                if (BackupOptions.IsImmediateMode)
                {
                    Draft.Schedule = "Immediate";
                    // For example, an all-day setting gives "All day". Otherwise the window is the
                    // start time and end time joined by " - ".
                    Draft.RunWindow = BackupOptions.IsAllDay
                        ? "All day"
                        : $"{BackupOptions.StartTime} - {BackupOptions.EndTime}";
                    // Immediate mode lists no active days and shows "No end date" whatever EndDate
                    // holds.
                    Draft.ActiveDays = "";
                    // The start date is cut to its first space-separated token, so the time part
                    // is dropped.
                    Draft.StartDate = BackupOptions.StartDate.ToString().Split(' ')[0];
                    Draft.EndDate = "No end date";
                }
                else
                {
                    Draft.Schedule = BackupOptions.SelectedSchedulePattern ?? "";
                    Draft.RunWindow = BackupOptions.IsAllDay
                        ? "All day"
                        : $"{BackupOptions.StartTime} - {BackupOptions.EndTime}";
                    // Day titles are cut to three letters, so each title needs at least three
                    // characters.
                    Draft.ActiveDays = string.Join(", ", BackupOptions.WeekDays
                        .Where(day => day.IsSelected)
                        .Select(day => day.Title.Substring(0, 3)));
                    Draft.StartDate = BackupOptions.StartDate.ToString().Split(' ')[0];
                    // Unlike StartDate, the end date keeps its full ToString text, including the
                    // time part.
                    Draft.EndDate = BackupOptions.EndDate.ToString();
                }
                // Mailbox formats are listed before file formats, joined with " + ".
                Draft.OutputFormat = string.Join(" + ",
                    BackupOptions.MailboxFormats.Concat(BackupOptions.FileFormats)
                        .Where(format => format.IsSelected)
                        .Select(format => format.Title));
                // Cleared before filling so that repeated refreshes do not accumulate entries. For
                // example, selected titles "PST" and "ZIP" give "PST + ZIP" and the list [Pst,
                // Zip].
                Draft.OutputFormats.Clear();
                foreach (OutputFormatType format in BackupOptions.MailboxFormats
                    .Concat(BackupOptions.FileFormats)
                    .Where(format => format.IsSelected)
                    .Select(MapOutputFormat))
                {
                    Draft.OutputFormats.Add(format);
                }
                Draft.BackupDestinationPath = Destination.BackupPath;
                // Nothing reads sizes from Microsoft 365, so EstimatedBackupSize stays unset.
                Draft.AvailableSpace = Destination.AvailableSpace;
                Draft.StorageType = Destination.StorageType;
                // Cleared on every refresh, but refilled only in the SharePoint branch, so a
                // Microsoft 365 draft ends with no selected paths.
                Draft.SelectedPaths.Clear();

                if (SelectedBackupSource == "SharePoint")
                {
                    Draft.SelectedDataSummary = "SharePoint";
                    // Null lists count as zero. All three lists are counted even for a SharePoint
                    // source.
                    int SharePointCount = CJobConfig.jobDetails.SitesList?.Count() ?? 0;
                    int MailBoxCount = CJobConfig.jobDetails.MailBoxUsersList?.Count() ?? 0;
                    int OneDriveCount = CJobConfig.jobDetails.OneDriveUsersList?.Count() ?? 0;

                    if (SelectedBackupType == "Selective")
                    {
                        // A provisional value. When SitesList is null, it stays as the folder
                        // count and SelectedUsersOrSites keeps its previous value.
                        Draft.SelectedFolderCount = SharePointCount.ToString();
                        int wholeSiteCount = 0;
                        if (CJobConfig.jobDetails.SitesList != null)
                        {
                            foreach (var item in CJobConfig.jobDetails.SitesList)
                            {
                                // An entry with no path, or with the root path "//", counts as a
                                // whole site rather than a folder selection.
                                if (item.Paths == null || item.Paths == "//") wholeSiteCount++;
                            }
                            Draft.SelectedUsersOrSites = (MailBoxCount + OneDriveCount + wholeSiteCount).ToString();
                            // Folder count is every selected entry minus those counted as whole
                            // sites. For example, 3 sites with one at "//", 1 mailbox and 2
                            // OneDrive users give 1 + 2 + 1 = 4 users or sites and 3 + 1 + 2 - 1 =
                            // 5 folders.
                            Draft.SelectedFolderCount = (SharePointCount + MailBoxCount + OneDriveCount - wholeSiteCount).ToString();
                        }
                    }
                    else
                    {
                        // A complete backup counts every listed entry as a user or site. For
                        // example, 2 sites and empty user lists give "2" and "All Complete".
                        Draft.SelectedUsersOrSites = (SharePointCount + MailBoxCount + OneDriveCount).ToString();
                        Draft.SelectedFolderCount = "All Complete";
                    }
                    foreach (string path in SharePointDataSelection.SelectedPaths)
                    {
                        Draft.SelectedPaths.Add(path);
                    }
                    // Returning here skips the Microsoft 365 summary and counts below.
                    return;
                }

                // The summary comes from the selection model, unless both mailboxes and OneDrive
                // users are listed.
                Draft.SelectedDataSummary = Microsoft365DataSelection.SelectedDataSummary;
                int sharePointCount = CJobConfig.jobDetails.SitesList?.Count() ?? 0;
                int mailBoxCount = CJobConfig.jobDetails.MailBoxUsersList?.Count() ?? 0;
                int oneDriveCount = CJobConfig.jobDetails.OneDriveUsersList?.Count() ?? 0;

                if (mailBoxCount > 0 && oneDriveCount > 0)
                {
                    Draft.SelectedDataSummary = "Onedrive & MailBox";
                }

                if (SelectedBackupType == "Selective")
                {
                    // This is a provisional total; it is replaced below once the whole-user
                    // entries are subtracted.
                    Draft.SelectedFolderCount = (sharePointCount + mailBoxCount + oneDriveCount).ToString();
                    int wholeMailBoxCount = 0;
                    if (CJobConfig.jobDetails.MailBoxUsersList != null)
                    {
                        foreach (var item in CJobConfig.jobDetails.MailBoxUsersList)
                        {
                            if (item.Paths == null || item.Paths == "//") wholeMailBoxCount++;
                        }
                    }
                    int wholeOneDriveCount = 0;
                    if (CJobConfig.jobDetails.OneDriveUsersList != null)
                    {
                        foreach (var item in CJobConfig.jobDetails.OneDriveUsersList)
                        {
                            if (item.Paths == null || item.Paths == "//") wholeOneDriveCount++;
                        }
                    }
                    Draft.SelectedUsersOrSites = (sharePointCount + wholeOneDriveCount + wholeMailBoxCount).ToString();
                    // Entries with no path or "//" count as whole users, and the rest count as
                    // folder selections. For example, 0 sites, 4 mailboxes with 3 whole and 2
                    // OneDrive users with 1 whole give 0 + 1 + 3 = 4 users and 0 + 4 + 2 - 1 - 3 =
                    // 2 folders.
                    Draft.SelectedFolderCount = (sharePointCount + mailBoxCount + oneDriveCount - wholeOneDriveCount - wholeMailBoxCount).ToString();
                    return;
                }

                // For a complete backup, every entry counts as a user or site, and the folder
                // count text is taken from the selection model.
                Draft.SelectedUsersOrSites = (sharePointCount + mailBoxCount + oneDriveCount).ToString();
                Draft.SelectedFolderCount = Microsoft365DataSelection.SelectedFolderCount;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Titles not listed here map to PST.
        /// </summary>
        private static OutputFormatType MapOutputFormat(OutputFormatOption format)
        {
            // Titles are matched exactly, with case. Any other spelling falls to the default.
            return format.Title switch
            {
                "PST" => OutputFormatType.Pst,
                "EML" => OutputFormatType.Eml,
                "MSG" => OutputFormatType.Msg,
                "PDF" => OutputFormatType.Pdf,
                "Original Files" => OutputFormatType.OriginalFiles,
                "ZIP" => OutputFormatType.Zip,
                _ => OutputFormatType.Pst
            };
        }

        /// <summary>
        /// Recomputes each step's current and completed flags from CurrentStepNumber. For example,
        /// on step 3, steps 1 and 2 are completed, step 3 is current, and steps 4 and 5 are
        /// neither.
        /// </summary>
        private void RefreshSteps()
        {
            try
            {
                foreach (CreateJobStep step in Steps)
                {
                    // Steps numbered below the current one are marked completed.
                    step.IsCurrent = step.Number == CurrentStepNumber;
                    step.IsCompleted = step.Number < CurrentStepNumber;
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
