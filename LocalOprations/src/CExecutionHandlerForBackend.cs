using CommonAPI;
using System;
using System.Threading;

namespace LocalOprations
{
    /// <summary>
    /// Lets a running job poll its stored status and block in place while that status says
    /// Paused.
    /// </summary>
    public class CExecutionHandlerForBackend
    {
        private XmlExecutionStatusService m_ExeServiceobj;
        private string m_JobId = "";

        public CExecutionHandlerForBackend(XmlExecutionStatusService objExeService, string JobId)
        {
            m_JobId = JobId;
            m_ExeServiceobj = objExeService;
        }

        /// <summary>
        /// Returns Error when the read fails or throws. Paused leads into the wait loop, and the
        /// status is read again once it ends; Stopped is returned, so the caller ends its work.
        /// </summary>
        public CommonAPI.StatusEnum GetCurrentJobStatus() {

            CommonAPI.StatusEnum ObjStatus = CommonAPI.StatusEnum.Error;

            try
            {
                ObjStatus = m_ExeServiceobj.Read(m_JobId).Status;

                // Handle Pause
                if (ObjStatus == CommonAPI.StatusEnum.Paused)
                {
                    HandlePause();
                    ObjStatus = m_ExeServiceobj.Read(m_JobId).Status;
                }
            }
            catch (Exception) {
            }
            return ObjStatus;
        }

        /// <summary>
        /// Stores the status of the job, e.g. at the start of a run, so that an earlier stop or
        /// pause does not hold the new run.
        /// </summary>
        public void UpdateCurrentJobStatus(StatusEnum objStatusEnum)
        {
            m_ExeServiceobj.Update(m_JobId, new CommonAPI.ExecutionStatus { JobId = m_JobId, Status = objStatusEnum });
        }

        /// <summary>
        /// Rewrites Paused every five seconds and returns once the stored status is anything other
        /// than Paused. A null read throws and ends the wait silently.
        /// </summary>
        private void HandlePause()
        {
            try
            {
                CommonAPI.ExecutionStatus objJobStatus;
                CommonAPI.StatusEnum ObjStatus;

                // Pause loop: wait for resume
                do
                {
                    objJobStatus = new CommonAPI.ExecutionStatus();
                    objJobStatus.Status = CommonAPI.StatusEnum.Paused;
                    m_ExeServiceobj.Update(m_JobId, objJobStatus);

                    ObjStatus = CommonAPI.StatusEnum.Error;
                    Thread.Sleep(5000); // check every five seconds
                    ObjStatus = m_ExeServiceobj.Read(m_JobId).Status;
                }
                while (ObjStatus == CommonAPI.StatusEnum.Paused);
            }
            catch (Exception) { }
        }
    }
}
