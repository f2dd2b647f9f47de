using CommonAPI;

namespace LorraVia
{
    /// <summary>
    /// A writer that saves one user's items in one file format (.pst, .msg, .eml or .pdf); the
    /// jobs pick the writer from the user's file extension.
    /// </summary>
    public interface IFileExtention
    {
        void SaveMessage(User userInfo, LogGenerator logger);
    }
}
