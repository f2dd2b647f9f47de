/*
 * Turns a CreateBackupJobDraft into the rows and tiles shown on the review step. The constructor
 * stores the draft and calls Refresh, which empties and refills each collection from the draft's
 * current values. Rows and tiles keep the values read at that moment, so Refresh must be called
 * again after the draft changes for the page to show them.
 */
using Solrevo.Office365Backup.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Solrevo.Office365Backup.ViewModels;

public sealed record ReviewDetailRow(string Label, string Value);

public sealed record ReviewSummaryTile(string Title, string Value, string Icon);

public sealed class ReviewCreateStepViewModel : ViewModelBase
{
    /// <summary>
    /// Refresh reads from this field, so assigning another draft here and then calling Refresh
    /// shows the new draft.
    /// </summary>
    public CreateBackupJobDraft draft;
    public ObservableCollection<ReviewDetailRow> JobDetails { get; } = new();
    public ObservableCollection<ReviewSummaryTile> DataTiles { get; } = new();
    public ObservableCollection<string> SamplePaths { get; } = new();
    public ObservableCollection<ReviewDetailRow> BackupOptions { get; } = new();
    public ObservableCollection<ReviewSummaryTile> StorageTiles { get; } = new();
    public ObservableCollection<string> FolderOptions { get; } = new()
    {
        "Create job folder automatically",
        "Include timestamp in backup folder",
        "Validate free space before job starts"
    };
    private string backupDestinationPath;
    public string BackupDestinationPath
    {
        get => backupDestinationPath;
        private set
        {
            backupDestinationPath = value;
            OnPropertyChanged(nameof(BackupDestinationPath));
        }
    }
    public ReviewCreateStepViewModel(CreateBackupJobDraft draft)
    {
        this.draft = draft;
        // This sets the backing field without raising PropertyChanged. That is harmless in the
        // constructor, because Refresh sets the property again through its setter.
        this.backupDestinationPath = draft.BackupDestinationPath;
        Refresh();
    }

    public void Refresh()
    {
        Replace(JobDetails, new[]
        {
            new ReviewDetailRow("Job Name:",  draft.JobName),
            new ReviewDetailRow("Account:",   draft.AccountName)
        });

        Replace(DataTiles, new[]
        {
            new ReviewSummaryTile("Sources:",   draft.SelectedDataSummary,   "\uE8A5"),
            new ReviewSummaryTile("Selected Users / Sites:",  draft.SelectedUsersOrSites,  "\uE716"),
            new ReviewSummaryTile("Selected Folders:", draft.SelectedFolderCount,   "\uE8B7")
        });

        // SelectedPaths must not be null, because Replace enumerates it.
        Replace(SamplePaths, draft.SelectedPaths);

        Replace(BackupOptions, new[]
        {
            new ReviewDetailRow("Schedule:",     draft.Schedule),
            new ReviewDetailRow("Active Days:",   draft.ActiveDays),
            new ReviewDetailRow("Start Date:",    draft.StartDate),
            new ReviewDetailRow("End Date:",    draft.EndDate)
        });

        Replace(StorageTiles, new[]
        {
            new ReviewSummaryTile("Available Space",         draft.AvailableSpace,         "\uE9D2"),
            new ReviewSummaryTile("Estimated Backup Size",   draft.EstimatedBackupSize,    "\uE9D9"),
            new ReviewSummaryTile("Storage Type",            draft.StorageType,            "\uEDA2")
        });

        // Going through the setter raises PropertyChanged, so a bound destination field updates on
        // every Refresh.
        this.BackupDestinationPath = draft.BackupDestinationPath;
    }

    /// <summary>
    /// Keeps the same collection instance, since the properties are get-only and bindings stay
    /// attached to it. Clear raises one reset notification, then each Add raises its own
    /// notification.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }
}
