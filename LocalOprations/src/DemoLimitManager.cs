/*
 * Checks new items against a maximum file count and a per-item size, starting the count from the
 * persisted counter. CanAddItem only checks; AddItem raises the count and saves it at once.
 */
namespace LocalOprations
{
public class DemoLimitManager
{
    private readonly int _maxFiles;
    private readonly long _maxFileSize;

    private int _currentFileCount;

    public DemoLimitManager(int maxFiles, long maxFileSize)
    {
        _maxFiles = maxFiles;
        _maxFileSize = maxFileSize;
        _currentFileCount = DemoUserTrack.DemoFileCRetrive();
    }

    public DemoLimitResult CanAddItem(long itemSize)
    {
        // The count is checked first, so when both limits are exceeded the result is
        // MaxFileLimitReached.
        if (_currentFileCount >= _maxFiles)
            return DemoLimitResult.MaxFileLimitReached;

        if (itemSize > _maxFileSize)
            return DemoLimitResult.FileSizeExceeded;

        return DemoLimitResult.Allowed;
    }

    public void AddItem()
    {
        _currentFileCount++;
        DemoUserTrack.DemoFileCSave(_currentFileCount);
    }
}

}
