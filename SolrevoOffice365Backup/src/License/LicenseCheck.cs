namespace Solrevo.Office365Backup.License
{
    /// <summary>
    /// Named by "using static" in four views; none of its members is used by the code, so it has
    /// none.
    /// </summary>
    public static class LicenseCheck
    {
    }
}
