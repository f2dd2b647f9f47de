using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using CommonAPI;
using System.Collections.Generic;
using System.Linq;
namespace LocalOprations
{
    /// <summary>
    /// Handles the holding and management of multiple SessionInformation objects.
    /// </summary>
    [Serializable]
    [XmlRoot("Sessions")]
    public class SessionCollection
    {
        /// <summary>
        /// It serves as the holding list for list of session.
        /// </summary>
        [XmlElement("Session")]
        public List<SessionInfo> Sessions { get; set; } = new List<SessionInfo>();
    }
    /// <summary>
    /// Handles the session oerations like creating, updating and fetching details.
    /// </summary>
    public class XmlSessionService
    {
        private readonly string _filePath;
        private readonly Mutex _mutex;
        /// <summary>
        /// Initializes the session service with respect to a particular job.
        /// </summary>
        /// <param name="jobId"></param>
        public XmlSessionService(string jobId)
        {
            try
            {
                _filePath = PathHelper.GetSessionsListFilePath(jobId);
                // Path separators and the drive colon are stripped so the file path can become
                // part of a Global\ mutex name; processes working on the same sessions file then
                // share one lock.
                string mutexName = @"Global\XmlSession_" + _filePath.Replace("\\", "_").Replace("/", "_").Replace(":", "");
                _mutex = new Mutex(false, mutexName);
            }
            catch (Exception Ex)
            {
                // Falls back to an unnamed mutex, which locks nothing across processes, so the
                // sessions are still kept.
                _mutex = new Mutex(false);
            }
        }
        /// <summary>
        /// For loading the session detaiils from a file.
        /// </summary>
        /// <returns></returns>
        private SessionCollection Load()
        {
            try
            {
                // A missing file means no sessions yet, which makes the first session id 1.
                if (!File.Exists(_filePath))
                    return new SessionCollection();

                var serializer = new XmlSerializer(typeof(SessionCollection));
                using (var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return (SessionCollection)serializer.Deserialize(stream);
                }
            }
            catch
            {
                // An unreadable file is not taken for an empty one, so no caller saves over the
                // sessions it holds.
                throw;
            }
        }
        /// <summary>
        /// For saving the session details to a file.
        /// </summary>
        /// <param name="data"></param>
        private void Save(SessionCollection data)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(SessionCollection));
                // FileMode.Create truncates the file; together with the mutex held by callers this
                // keeps writes from overlapping.
                using (var stream = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(stream, data);
                }
            }
            catch(Exception ex)
            {
                // Passed on, so StartSession returns no id for a session that was not stored.
                throw;
            }
        }
        /// <summary>
        /// For getting the next session id based on the existing sessions.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int GetNextSessionId(SessionCollection data)
        {
            try
            {
                // An empty list starts numbering at 1.
                if (data.Sessions == null || data.Sessions.Count == 0)
                    return 1;

                return data.Sessions.Select(s =>
                {
                    // A non-numeric SessionId parses to 0, so it never raises the maximum; for ids
                    // "1", "2", "x" the next id is 3.
                    int.TryParse(s.SessionId, out int id);
                    return id;
                }).Max() + 1;
            }
            catch
            {
                return 1;
            }
        }
        /// <summary>
        /// Starts a new session and returns the session id.
        /// </summary>
        /// <returns></returns>
        public string StartSession()
        {
            try
            {
                // The lock is held across load, id choice and save so two processes cannot hand
                // out the same session id.
                _mutex.WaitOne();
                var data = Load();

                int nextId = GetNextSessionId(data);

                var session = new SessionInfo
                {
                    SessionId = nextId.ToString(),
                    StartTime = DateTime.UtcNow,
                    Status = "Running"
                };

                // Session is stored as Running with a UTC start time; GetRunningSession finds it
                // by that status.
                data.Sessions.Add(session);
                Save(data);

                return session.SessionId;
            }
            catch
            {
                return null;
            }
            finally
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Ends the session with the given session id and updates the status.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="status"></param>
        public void EndSession(string sessionId, string status = "Completed")
        {
            try
            {
                _mutex.WaitOne();
                var data = Load();

                var session = data.Sessions.FirstOrDefault(s => s.SessionId == sessionId);
                // An unknown session id leaves data unchanged, but the file is still rewritten.
                if (session != null)
                {
                    session.EndTime = DateTime.UtcNow;
                    session.Status = status;
                }

                Save(data);
            }
            catch
            {
            }
            finally
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Returns all the sessions for the job.
        /// </summary>
        /// <returns></returns>
        public List<SessionInfo> GetAllSessions()
        {
            try
            {
                _mutex.WaitOne();
                var data = Load();
                // The returned list is a fresh deserialization, so changes to it are not saved.
                return data.Sessions;
            }
            catch
            {
                return new List<SessionInfo>();
            }
            finally
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Returns the currently running session for the job.
        /// </summary>
        /// <returns></returns>
        public SessionInfo GetRunningSession()
        {
            try
            {
                _mutex.WaitOne();
                var data = Load();
                // Returns the first Running session in file order, or null when none is running.
                return data.Sessions.FirstOrDefault(s => s.Status == "Running");
            }
            catch
            {
                return null;
            }
            finally
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch (Exception) { }
            }
        }
    }
}
