/*
 * Stores the token handler, logger and backend execution handler passed in at construction, for
 * permission work. The class exposes no members beyond its constructor.
 */
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LocalOprations;
using CommonAPI;

namespace MOCommunicator
{
    public class PermissionService
    {

        TokkenHandler m_objTokenHandler = null;
        LogGenerator m_objLogger = null;

        CExecutionHandlerForBackend m_CExeHandler = null;
        public PermissionService(TokkenHandler objTokenHandler, LogGenerator logger, CExecutionHandlerForBackend CExeHandler)
        {
            this.m_objLogger = logger;
            this.m_objTokenHandler = objTokenHandler;
            this.m_CExeHandler = CExeHandler;

        }

    }
}
