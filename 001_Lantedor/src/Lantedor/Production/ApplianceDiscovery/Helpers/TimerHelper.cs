/*
 * Wraps a System.Threading.Timer that raises TimerEvent on thread-pool threads at a fixed
 * interval. Start replaces any running timer, and Stop disposes it and waits for its callbacks to
 * finish. The callback and Stop share m_threadLock, so callbacks running after Stop find m_timer
 * null and return. Ticks that arrive while a handler or Stop holds the lock are dropped, not
 * queued.
 */
using System;
using System.Threading;

namespace Lantedor.Production.ApplianceDiscovery.Helpers
{
    public class TimerHelper : IDisposable
    {
        private Timer m_timer;
        private readonly object m_threadLock = new object();

        public event Action<Timer, object> TimerEvent;

        public void Dispose()
        {
            Stop();
            // Clearing the event drops subscriber references once the timer has stopped.
            TimerEvent = null;
        }

        public void Start(TimeSpan timerInterval, bool triggerAtStart = false, object state = null)
        {
            Stop();

            // The timer is created disabled and armed by Change only after m_timer is assigned, so
            // even a zero-delay first callback sees the new instance.
            m_timer = new Timer(Timer_Elapsed, state, Timeout.Infinite, Timeout.Infinite);

            // With triggerAtStart the first tick fires at once; otherwise, for a 30 s interval, it
            // fires after 30 s and then every 30 s.
            m_timer.Change(triggerAtStart ? TimeSpan.FromTicks(0) : timerInterval, timerInterval);
        }

        public void Stop()
        {
            // Synchronisation with the timer event callback
            lock (m_threadLock)
            {
                if (m_timer != null)
                {
                    using (var resetEvent = new AutoResetEvent(false))
                    {
                        // resetEvent is signalled once pending callbacks have completed; the wait
                        // is capped at two minutes, after which Stop continues anyway.
                        m_timer.Dispose(resetEvent);
                        WaitHandle.WaitAll(new WaitHandle[] {resetEvent}, TimeSpan.FromMinutes(2));
                    }

                    m_timer = null;
                }
            }
        }

        /// <summary>
        /// TryEnter is used because Stop holds the lock while it waits for callbacks; a blocking
        /// callback would stall Stop until the timeout, so the tick is skipped instead.
        /// </summary>
        private void Timer_Elapsed(object state)
        {
            // Synchronisation with the Stop method
            if (Monitor.TryEnter(m_threadLock))
            {
                try
                {
                    if (m_timer == null)
                        return;

                    TimerEvent?.Invoke(m_timer, state);
                }
                finally
                {
                    Monitor.Exit(m_threadLock);
                }
            }
        }
    }
}
