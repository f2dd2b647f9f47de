// Stand-in for the licence client of the tool and the licence server behind it. The server
// cannot be reached here and this stand-in always refuses: no licence is ever granted, so the
// tool stays in ToolVersion.Trial with its trial limits in force, and every module and item
// check refuses.
namespace LicenseApi
{
    /// <summary>
    /// The licence state of the tool. Trial allows one mailbox with capped items; Demo means the
    /// trial has expired.
    /// </summary>
    public enum ToolVersion
    {
        Trial,
        Demo,
    }

    public enum ModuleIdentity
    {
        Mail,
    }

    public enum ModuleStatus
    {
        Inactive,
        Expired,
    }

    /// <summary>
    /// Asks the licence server about the tool, its modules and the items added to them.
    /// </summary>
    public class LicenseController
    {
        private readonly string _toolName;

        public LicenseController(int toolId, string toolName)
        {
            _toolName = toolName;
        }

        /// <summary>
        /// No licence is granted: the tool runs as a trial.
        /// </summary>
        public ToolVersion GetLicenceStatus(ModuleIdentity module)
        {
            return ToolVersion.Trial;
        }

        /// <summary>
        /// No module is subscribed.
        /// </summary>
        public ModuleStatus GetModuleStatus(int moduleId, string moduleName)
        {
            return ModuleStatus.Inactive;
        }

        /// <summary>
        /// Refuses the item; message tells why.
        /// </summary>
        public bool GetItemStatusOnAddItem(int moduleId, string moduleName, string itemId, ref string message)
        {
            message = $"{_toolName}: no licence for {moduleName}.";
            return false;
        }
    }
}
