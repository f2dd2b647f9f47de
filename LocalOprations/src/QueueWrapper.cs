/*
 * Wraps a bounded BlockingCollection of Chunk items for producer and consumer threads, using the
 * one cancellation token given at construction. Enqueue blocks while the queue is full and Dequeue
 * blocks while it is empty, and both throw OperationCanceledException once the token is cancelled.
 * After CompleteAddingInQueue, Enqueue throws, and Dequeue throws once the queue is drained.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace LocalOprations
{
    public class QueueWrapper
    {
        private BlockingCollection<Chunk> _queue;
        private CancellationToken m_objCancelToken;

        public QueueWrapper(int capacity, CancellationToken objCancelToken)
        {
            m_objCancelToken = objCancelToken;
            _queue = new BlockingCollection<Chunk>(capacity);
        }

        public void Enqueue(Chunk objChunk)
        {
            _queue.Add(objChunk, m_objCancelToken);
        }

        public Chunk Dequeue()
        {
            return _queue.Take(m_objCancelToken);
        }


        public void CompleteAddingInQueue()
        {
            try
            {
                _queue.CompleteAdding();
            } catch (Exception Ex) { }
        }

    }

    public class Chunk
    {
        public string Id { get; set; } = "";
        public long startOffset { get; set; }
        public long endOffset { get; set; }
        public bool isLast { get; set; }
        public byte[] Content { get; set; }
    }
}
