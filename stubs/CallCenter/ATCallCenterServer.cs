// Stand-in for the call centre server (CALBEREL.Atlas.CallCenter): not rebuilt. The host makes users agents here
// and adds them to queues; each agent keeps a simple state that ATCallCenterClientInfoService reads and sets, and
// joining a queue is announced to the connected client services.
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.CallCenter
{
    public enum ATCallCenterAgentSimpleState
    {
        /// <summary>The user is not an agent of the call centre.</summary>
        NotAvailable,
        Available,
        Maintenance,
    }

    public class ATCallCenterAgentInfoAddedEventArgs : EventArgs
    {
        public ATCallCenterAgentInfoAddedEventArgs(ATGuid a_id, bool a_firstAgentQueue)
        {
            ID = a_id;
            FirstAgentQueue = a_firstAgentQueue;
        }

        /// <summary>The agent's user GUID.</summary>
        public ATGuid ID { get; }

        /// <summary>The queue is the first the agent is in.</summary>
        public bool FirstAgentQueue { get; }
    }

    public static class ATCallCenterServer
    {
        private class Agent
        {
            public ATCallCenterAgentSimpleState State;
            public readonly HashSet<string> Queues = new HashSet<string>();
        }

        private static readonly object s_lock = new object();
        private static readonly Dictionary<ATGuid, Agent> s_agents = new Dictionary<ATGuid, Agent>();

        internal static event EventHandler AgentInfo;

        /// <summary>Makes the user an agent in the given state (Available or Maintenance), in no queue.</summary>
        public static void AddAgent(ATGuid a_userGuid, ATCallCenterAgentSimpleState a_state)
        {
            CheckState(a_state);
            lock (s_lock)
            {
                s_agents[a_userGuid] = new Agent { State = a_state };
            }
        }

        /// <summary>The agent's state; NotAvailable for a user who is not an agent.</summary>
        public static ATCallCenterAgentSimpleState GetAgentState(ATGuid a_userGuid)
        {
            lock (s_lock)
            {
                return s_agents.TryGetValue(a_userGuid, out Agent agent) ? agent.State : ATCallCenterAgentSimpleState.NotAvailable;
            }
        }

        /// <summary>Adds the agent to a queue and announces it (ATCallCenterAgentInfoAddedEventArgs) to the connected client services.</summary>
        public static void AddAgentToQueue(ATGuid a_userGuid, string a_queue)
        {
            bool first;
            lock (s_lock)
            {
                Agent agent = GetAgent(a_userGuid);
                first = agent.Queues.Count == 0;
                if (!agent.Queues.Add(a_queue))
                    return;
            }
            AgentInfo?.Invoke(null, new ATCallCenterAgentInfoAddedEventArgs(a_userGuid, first));
        }

        internal static void SetAgentState(ATGuid a_userGuid, ATCallCenterAgentSimpleState a_state)
        {
            CheckState(a_state);
            lock (s_lock)
            {
                GetAgent(a_userGuid).State = a_state;
            }
        }

        private static Agent GetAgent(ATGuid a_userGuid)
        {
            if (!s_agents.TryGetValue(a_userGuid, out Agent agent))
                throw new InvalidOperationException($"User {a_userGuid} is not a call centre agent.");
            return agent;
        }

        private static void CheckState(ATCallCenterAgentSimpleState a_state)
        {
            if (a_state == ATCallCenterAgentSimpleState.NotAvailable)
                throw new ArgumentOutOfRangeException(nameof(a_state), "An agent is Available or Maintenance.");
        }
    }
}
