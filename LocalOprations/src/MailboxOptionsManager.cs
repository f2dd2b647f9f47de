/*
 * Stores one MailboxOptions per job as XML in a job_<jobId> folder under config beneath the
 * application's base directory. GetJobFolder creates that folder on every call, so Read creates it
 * too even when no options exist. Update overwrites the file. Read returns null when the file is
 * absent and lets XML or I/O errors propagate, because neither method catches them.
 */
using LocalOprations;
using System;
using System.IO;
using System.Xml.Serialization;

public class MailboxOptionsManager
{
    private const string FileName = "mailboxOpt.xml";

    private string GetJobFolder(Guid jobId)
    {
        string path =
          Path.Combine(
              Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"),
              $"job_{jobId}");

        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        return path;
    }

    public void Update(Guid jobId, MailboxOptions options)
    {
        var file = Path.Combine(
            GetJobFolder(jobId),
            FileName);

        XmlSerializer serializer = new XmlSerializer(typeof(MailboxOptions));

        using (FileStream stream = new FileStream(file, FileMode.Create))
        {
            serializer.Serialize(stream, options);
        }
    }

    public MailboxOptions Read(Guid jobId)
    {
        var file = Path.Combine(
            GetJobFolder(jobId),
            FileName);

        if (!File.Exists(file))
            return null;

        XmlSerializer serializer =
            new XmlSerializer(typeof(MailboxOptions));

        using (FileStream stream =
            new FileStream(file, FileMode.Open))
        {
            return (MailboxOptions)
                serializer.Deserialize(stream);
        }
    }
}
