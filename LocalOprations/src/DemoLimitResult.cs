namespace LocalOprations;
/// <summary>
/// Result of a demo license check for a migration operation.
/// </summary>
public enum DemoLimitResult
{
    /// <summary>Operation is permitted.</summary>
    Allowed            = 0,
    /// <summary>Global total file migration limit has been reached.</summary>
    MaxFileLimitReached = 1,
    /// <summary>The file exceeds the per-file size cap for its category.</summary>
    FileSizeExceeded   = 2,
}
