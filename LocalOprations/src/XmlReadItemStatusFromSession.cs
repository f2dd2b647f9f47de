using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using CommonAPI;

namespace LocalOprations
{
    /// <summary>
    /// This class is used for reading the details of migration that we used in Read Item Status
    /// </summary>
    public class XmlReadItemStatusFromSession
    {
        Mutex m_MutexForItemStatusInSession;
        string m_JobId = "";
        string m_SessionId = "";
        /// <summary>
        /// Accepts JobId and SessionId to provide functionality against a particular Job and Session
        /// </summary>
        /// <param name="JobId"></param>
        /// <param name="SessionID"></param>
        public XmlReadItemStatusFromSession(string JobId, string SessionID)
        {
            // The mutex is keyed on JobId only, so all sessions of one job share this lock.
            m_MutexForItemStatusInSession = new Mutex(false, "IS" + JobId);
            m_JobId = JobId;
            m_SessionId = SessionID;
        }
        /// <summary>
        /// It is used for reading the details of migration
        /// </summary>
        /// <returns></returns>
        public MappingCollection Load()
        {
            try
            {
                m_MutexForItemStatusInSession.WaitOne();
                string path = GetFilePath();
                // A missing file yields an empty collection rather than null.
                if (!File.Exists(path))
                    return new MappingCollection();

                var serializer = new XmlSerializer(typeof(MappingCollection));

                using (var stream = new StreamReader(path))
                {
                    return (MappingCollection)serializer.Deserialize(stream);
                }
            }
            catch
            {
                return new MappingCollection();
            }
            finally
            {
                try
                {
                    // Wrapped in its own try because ReleaseMutex throws if the wait above failed
                    // and this thread does not own the mutex.
                    m_MutexForItemStatusInSession.ReleaseMutex();
                }
                catch (Exception ex)
                {
                }
            }
        }

        private string GetFilePath()
        {
            return PathHelper.GetUserItemDirPathForSession(m_JobId, m_SessionId);
        }
    }
}
