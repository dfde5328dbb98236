// Stand-in for the host platform's low-priority events (Atlas.UMSSrv.UMSSrvManager): FireAndCallback queues the
// call of an event's delegates; a worker thread of low priority calls them in order and reports each result or
// error to the callback.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace Atlas.UMSSrv.UMSSrvManager
{
    public interface IATAsyncLowPrioEventCallback
    {
        void OnEventFinished(Delegate a_delegate, object a_result);
        void OnEventError(Delegate a_delegate, Exception a_error);
    }

    public class ATAsyncLowPrioEvent
    {
        private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        private Thread m_worker;

        /// <summary>Calls each delegate with the arguments on the worker thread, later, and reports to the callback.</summary>
        public void FireAndCallback(IATAsyncLowPrioEventCallback a_callback, Delegate[] a_delegates, params object[] a_args)
        {
            m_queue.Add(() =>
            {
                foreach (Delegate handler in a_delegates)
                {
                    object result;
                    try
                    {
                        result = handler.DynamicInvoke(a_args);
                    }
                    catch (Exception e)
                    {
                        a_callback?.OnEventError(handler, e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                        continue;
                    }
                    a_callback?.OnEventFinished(handler, result);
                }
            });
            StartWorker();
        }

        private void StartWorker()
        {
            lock (m_queue)
            {
                if (m_worker != null)
                    return;
                m_worker = new Thread(() =>
                {
                    foreach (Action call in m_queue.GetConsumingEnumerable())
                    {
                        try
                        {
                            call();
                        }
                        catch (Exception)
                        {
                            // an error of the callback itself ends only this call
                        }
                    }
                })
                { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ATAsyncLowPrioEvent" };
                m_worker.Start();
            }
        }
    }
}
