namespace Solrevo.Office365Backup.LicenseApi
{
    /// <summary>
    /// Holds the namespace that two views import; nothing in it is used.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Solrevo.Office365Backup.Services
{
    /// <summary>
    /// Holds the namespace that SeesionView.cs imports; nothing in it is used.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}
