/*
 * Holds a page's identifier, title, web URL and name as plain settable properties.
 */
namespace MOCommunicator
{
    public class PageDetail
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string weburl { get; set; }
        public string name { get; set; }
    }
}
