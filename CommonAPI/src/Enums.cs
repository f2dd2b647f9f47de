namespace CommonAPI
{
    /// <summary>
    /// States of jobs and items. Names that stand for one state share its value, so a state
    /// written under one name equals the state tested under another (every name of a stop
    /// request is Stopped); XML keeps the first name.
    /// </summary>
    public enum StatusEnum
    {
        Error = 0,
        Pending,
        WatingForJob,
        InProgress,
        Resuming,
        Paused,
        PausedByApp,
        Stopped,
        JobStopped,
        Cancelled,
        Completed,
        Success,
        Failed,
        Skipped,
        UnAuthorized,

        Progress = InProgress,
        paused = Paused,
        Stopping = Stopped,
        stopping = Stopped,
        JobStopping = Stopped,
        stopped = Stopped,
        Stop = Stopped,
        Processstop = Stopped,
        UserStopped = Stopped,
        StoppedByUser = Stopped,
        StoppedbyUser = Stopped,
        Cancel = Cancelled,
    }

    /// <summary>
    /// Kinds of mapped items, stored by name in Items.Type. The names of one kind share its
    /// value, so ToString() gives the same text for each: what the wizard writes is what the
    /// backend sorts on.
    /// </summary>
    public enum TypeEnum
    {
        Mail,
        OneDrive,
        SharePoint,
        OneDriveMigration,
        File,
        Contact,
        Calendar,
        TSK,
        tasks,
        Outlook,
        Archive,
        Backup,
        Backend,
        Manage,
        pst,
        selective,
        User,
        USER,
        SwitchUserToUserMappingSkeleton,

        Mailbox = Mail,
        MailBox_Online = Mail,
        UserMailbox = Mail,
        OneDrive_Online = OneDrive,
        UserOneDrive = OneDrive,
        SharePoint_Online = SharePoint,
        SharePointSite = SharePoint,
    }

    /// <summary>
    /// Which mailbox workload a selected mailbox folder belongs to.
    /// </summary>
    public enum Type
    {
        Email,
        EXCHANGE,
        MailCalanders,
        SharedMailBoxes,
    }

    public enum EnumDomainRole
    {
        Undefined = 0,
        Source,
        Destination,
    }
}

namespace CommonAPI.Generic
{
    /// <summary>
    /// Holds the namespace that CaMsg.cs imports; nothing in it is used.
    /// </summary>
    public static class NamespaceAnchor
    {
    }
}
