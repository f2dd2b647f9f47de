using CommonAPI;
using System;
using System.Threading;

namespace LocalOprations
{
    /// <summary>
    /// Lets a running job poll its stored status and block in place while that status says Paused
    /// or Stopped.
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
        /// Returns Error when the read fails or throws. Both Stopped and Paused lead into the wait
        /// loop, and the status is read again once it ends.
        /// </summary>
        public CommonAPI.StatusEnum GetCurrentJobStatus() {

            CommonAPI.StatusEnum ObjSatus = CommonAPI.StatusEnum.Error;

            try
            {
                ObjSatus = m_ExeServiceobj.Read(m_JobId).Status;

                // Handle Pause
                if (ObjSatus == CommonAPI.StatusEnum.Stopped || ObjSatus == CommonAPI.StatusEnum.Paused)
                {
                    HandlePause();
                    ObjSatus = m_ExeServiceobj.Read(m_JobId).Status;
                }
            }
            catch (Exception) {
            }
            return ObjSatus;
        }

        public void UpdateCurrentJobStatus(StatusEnum objStatusEnum) { }

        /// <summary>
        /// Rewrites Paused every five seconds and returns once the stored status is anything other
        /// than Paused or Stopped. A null read throws and ends the wait silently.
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
                while (ObjStatus == CommonAPI.StatusEnum.Stopped || ObjStatus == CommonAPI.StatusEnum.Paused);
            }
            catch (Exception) { }
        }
    }
}
