using System.Windows;

namespace Solrevo.Office365Backup
{
    public partial class App : Application
    {
    }
}
