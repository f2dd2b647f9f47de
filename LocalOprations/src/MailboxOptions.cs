/*
 * Four boolean flags, stored as XML per job by MailboxOptionsManager.
 */
using System;
namespace LocalOprations
{
    [Serializable]
    public class MailboxOptions
    {
        public bool Mail { get; set; }
        public bool Contacts { get; set; }
        public bool Tasks { get; set; }
        public bool Calendar { get; set; }
    }
}
