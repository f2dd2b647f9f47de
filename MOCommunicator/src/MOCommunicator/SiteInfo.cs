/*
 * Plain data holder for a site's id, name, web URL and visibility text.
 */
namespace MOCommunicator
{
    public class SiteInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string WebUrl { get; set; }
        public string Visibility { get; set; } 
    }

}
