using System.Collections.Generic;

namespace TelneDex
{
    /// <summary>
    /// The scans waiting to be fetched over the web API, oldest first. The scanner adds to it
    /// and the API's threads take from it at the same time.
    /// </summary>
    public class ScanBuffer
    {
        private readonly Queue<Scan> m_scans = new Queue<Scan>();

        private readonly int m_capacity;

        public ScanBuffer(int capacity)
        {
            m_capacity = capacity;
        }

        /// <summary>
        /// The buffer's lock; a caller holds it to take the oldest scan and remove it as one step.
        /// </summary>
        public object SyncRoot => m_scans;

        public int Count
        {
            get { lock (m_scans) { return m_scans.Count; } }
        }

        public bool IsFull
        {
            get { lock (m_scans) { return m_scans.Count >= m_capacity; } }
        }

        /// <summary>
        /// Adds a scan; when the buffer is full, the oldest scan gives way.
        /// </summary>
        public void Add(Scan scan)
        {
            lock (m_scans)
            {
                while (m_scans.Count >= m_capacity)
                {
                    m_scans.Dequeue();
                }

                m_scans.Enqueue(scan);
            }
        }

        /// <summary>
        /// The oldest scan, left in the buffer; null when it is empty.
        /// </summary>
        public Scan GetOldest()
        {
            lock (m_scans)
            {
                return m_scans.Count > 0 ? m_scans.Peek() : null;
            }
        }

        /// <summary>
        /// Removes the oldest scan, if there is one.
        /// </summary>
        public void RemoveOldest()
        {
            lock (m_scans)
            {
                if (m_scans.Count > 0)
                {
                    m_scans.Dequeue();
                }
            }
        }
    }
}
