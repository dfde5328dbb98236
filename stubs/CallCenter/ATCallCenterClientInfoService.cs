// Stand-in for the call centre's client info service (CALBEREL.Atlas.CallCenter): once connected, reads and sets
// agent states that ATCallCenterServer keeps and passes on its agent announcements.
using System;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.CallCenter
{
    public class ATCallCenterClientInfoService : IDisposable
    {
        private readonly object m_lock = new object();
        private bool m_connected;
        private bool m_disposed;

        public event EventHandler OnAgentInfoEvent;

        /// <summary>The call centre is in this process: the server objects are not needed to reach it.</summary>
        public ATCallCenterClientInfoService(object a_serverObjects, IATLoggingEx a_logger)
        {
        }

        /// <summary>The call centre server is reached through this service from Connect until it is disposed.</summary>
        public bool IsConnected => m_connected;

        /// <summary>Connects to the server and starts passing on its agent announcements (OnAgentInfoEvent).</summary>
        public void Connect()
        {
            lock (m_lock)
            {
                if (m_disposed)
                    throw new ObjectDisposedException(nameof(ATCallCenterClientInfoService));
                if (!m_connected)
                    ATCallCenterServer.AgentInfo += ServerAgentInfo;
                m_connected = true;
            }
        }

        /// <summary>NotAvailable for a user who is not an agent.</summary>
        public ATCallCenterAgentSimpleState GetAgentState(ATGuid a_userGuid)
        {
            CheckConnected();
            return ATCallCenterServer.GetAgentState(a_userGuid);
        }

        public void SetAgentState(ATGuid a_userGuid, ATCallCenterAgentSimpleState a_state)
        {
            CheckConnected();
            ATCallCenterServer.SetAgentState(a_userGuid, a_state);
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                if (m_connected)
                    ATCallCenterServer.AgentInfo -= ServerAgentInfo;
                m_connected = false;
                m_disposed = true;
            }
        }

        private void ServerAgentInfo(object a_sender, EventArgs a_args) => OnAgentInfoEvent?.Invoke(this, a_args);

        private void CheckConnected()
        {
            if (!IsConnected)
                throw new InvalidOperationException("The call centre server is not available.");
        }
    }
}
