/*
 * Collects actions from any thread in two concurrent queues and runs them in bounded batches on
 * whichever thread calls ProcessQueue. The high-priority queue is drained before the normal one.
 * Each action runs inside a try/catch, so a failure is counted and logged without stopping the
 * rest of the batch.
 */
using System;
using System.Collections.Concurrent;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Sync
{
    public class MainThreadDispatcher
    {
        private readonly ConcurrentQueue<Action> _actionQueue;
        private readonly ConcurrentQueue<Action> _highPriorityQueue;

        /// <summary>
        /// The constructor sets this, so it refers to the most recently constructed dispatcher.
        /// </summary>
        public static MainThreadDispatcher Instance { get; private set; }

        /// <summary>
        /// The two counts are read separately, so the sum can be stale while other threads are
        /// enqueuing.
        /// </summary>
        public int PendingActions => _actionQueue.Count + _highPriorityQueue.Count;
        public int TotalExecuted { get; private set; }
        public int TotalErrors { get; private set; }

        public MainThreadDispatcher()
        {
            _actionQueue = new ConcurrentQueue<Action>();
            _highPriorityQueue = new ConcurrentQueue<Action>();
            Instance = this;
        }

        /// <summary>
        /// A null action is dropped silently, with no error and no count.
        /// </summary>
        public void Enqueue(Action action)
        {
            if (action == null)
                return;

            _actionQueue.Enqueue(action);
        }

        public void EnqueueHighPriority(Action action)
        {
            if (action == null)
                return;

            _highPriorityQueue.Enqueue(action);
        }

        /// <summary>
        /// Example: with maxActions 10, 4 high-priority and 20 normal actions pending, this runs 4
        /// high then 6 normal and leaves 14 queued. A budget of 0 or less runs nothing. While the
        /// high queue holds maxActions or more, normal actions wait.
        /// </summary>
        public void ProcessQueue(int maxActions = 10)
        {
            int processed = 0;

            // Alta prioridade primeiro
            while (processed < maxActions && _highPriorityQueue.TryDequeue(out var highAction))
            {
                ExecuteSafe(highAction);
                processed++;
            }

            // Depois normal
            while (processed < maxActions && _actionQueue.TryDequeue(out var action))
            {
                ExecuteSafe(action);
                processed++;
            }
        }

        /// <summary>
        /// A failing action still uses one slot of the caller's batch budget. TotalExecuted counts
        /// only actions that returned normally.
        /// </summary>
        private void ExecuteSafe(Action action)
        {
            try
            {
                action();
                TotalExecuted++;
            }
            catch (Exception ex)
            {
                TotalErrors++;
                Debug.Print($"[MainThreadDispatcher] Action error: {ex.Message}",
                    0, Debug.DebugColor.Red);
            }
        }

        /// <summary>
        /// Pending actions are discarded without running, and the Executed and Errors counters are
        /// left unchanged.
        /// </summary>
        public void Clear()
        {
            while (_actionQueue.TryDequeue(out _)) { }
            while (_highPriorityQueue.TryDequeue(out _)) { }
        }

        public string GetStats()
        {
            return $"Pending: {PendingActions}, Executed: {TotalExecuted}, Errors: {TotalErrors}";
        }
    }
}
