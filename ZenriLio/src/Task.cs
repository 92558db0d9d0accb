/*
 * A background task: a thread that runs DoTask again and again, one period apart, until shutdown is
 * requested. After a failed run it waits the failure delay instead of the period; after the given
 * number of failures in a row it stops. ReadyToShutdownHandle is set once the thread has ended.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ZenriLio
{
    public abstract class Task
    {
        private TimeSpan m_period;
        private readonly int m_maxFailures;
        private readonly TimeSpan m_failureDelay;
        private readonly ManualResetEvent m_shutdownRequest = new ManualResetEvent(false);
        private readonly ManualResetEvent m_readyToShutdown = new ManualResetEvent(false);

        /// <summary>
        /// For example (30 s, 10, 5) runs every 30 seconds, retries 5 seconds after a failure and
        /// gives up after 10 failures in a row.
        /// </summary>
        protected Task(TimeSpan period, int maxFailures, int failureDelaySeconds)
        {
            m_period = period;
            m_maxFailures = maxFailures;
            m_failureDelay = TimeSpan.FromSeconds(failureDelaySeconds);
        }

        public WaitHandle ReadyToShutdownHandle
        {
            get { return m_readyToShutdown; }
        }

        protected abstract void DoTask();

        public virtual void BeginTask()
        {
            BeginTask(m_period, true, TimeSpan.Zero);
        }

        /// <summary>
        /// Starts the thread. The first run comes at once when runAtOnce is set, else after
        /// firstDelay.
        /// </summary>
        public void BeginTask(TimeSpan period, bool runAtOnce, TimeSpan firstDelay)
        {
            m_period = period;
            Thread thread = new Thread(() => Run(runAtOnce ? TimeSpan.Zero : firstDelay));
            thread.IsBackground = true;
            thread.Start();
        }

        public void SignalShutdownRequest()
        {
            m_shutdownRequest.Set();
        }

        private void Run(TimeSpan wait)
        {
            int failures = 0;
            try
            {
                while (!m_shutdownRequest.WaitOne(wait))
                {
                    try
                    {
                        DoTask();
                        failures = 0;
                        wait = m_period;
                    }
                    catch (Exception e)
                    {
                        InternalLog.Log(TraceEventType.Error, "{0} failed: {1}", GetType().Name, e.Message);
                        if (++failures >= m_maxFailures)
                            break;
                        wait = m_failureDelay;
                    }
                }
            }
            finally
            {
                m_readyToShutdown.Set();
            }
        }
    }
}
