using System;
using System.Threading;

namespace CaldaTra
{
    /// <summary>
    /// A blocking lock that lets its waiters in in the order they asked: each caller takes a ticket
    /// and waits until its number is served. It is not re-entrant.
    /// </summary>
    public class FIFOLock
    {
        private readonly object sync = new object();
        private long nextTicket;
        private long nowServing;

        public IDisposable GetLock()
        {
            lock (sync)
            {
                long ticket = nextTicket++;
                while (ticket != nowServing)
                {
                    Monitor.Wait(sync);
                }
            }
            return new Holder(this);
        }

        private void Release()
        {
            lock (sync)
            {
                nowServing++;
                Monitor.PulseAll(sync);
            }
        }

        private sealed class Holder : IDisposable
        {
            private FIFOLock owner;

            public Holder(FIFOLock owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref owner, null)?.Release();
            }
        }
    }
}
