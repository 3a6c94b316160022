using KKMCommon;
using KKMCommon.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace KKMAgent.Logic
{
    /// <summary>
    /// Очередь заданий использует потоки для выполнения работ.
    /// </summary>
    public static class TaskQueue
    {
        /// <summary>
        /// Threads and queues are keyed by the same name; each queue is drained by at most one live
        /// thread.
        /// </summary>
        private static Dictionary<string, Thread> _Threads = new Dictionary<string, Thread>();
        private static Dictionary<string, Queue<Func<bool>>> _Tasks = new Dictionary<string, Queue<Func<bool>>>();

        public static int AllQueuesSize
        {
            get
            {
                lock (_Tasks)
                {
                    // Counts tasks waiting in all queues, not the ones already running.
                    return _Tasks.Sum(o => o.Value.Count);
                }
            }
        }
        /// <summary>
        /// Добавляет задание выполнения.
        /// </summary>
        /// <param name="threadId"></param>
        /// <param name="task"></param>
        public static void AddTask(string threadId, Func<bool> task)
        {
            Logger.Debug("Add task to thread '{0}'", threadId);
            // Enqueue before the thread check so a newly started worker always finds the task.
            lock (_Tasks)
            {
                if (!_Tasks.ContainsKey(threadId))
                {
                    _Tasks[threadId] = new Queue<Func<bool>>();
                }
                _Tasks[threadId].Enqueue(task);

                lock (_Threads)
                {
                    // A worker leaves _Threads under this lock once it finds its queue empty, so a
                    // task added after that starts a new worker.
                    if (!_Threads.ContainsKey(threadId) || !_Threads[threadId].IsAlive)
                    {
                        _Threads[threadId] = new Thread(WorkThread);
                        _Threads[threadId].Start(threadId);
                    }
                }
            }
        }

        private static void WorkThread(object __threadId)
        {
            Logger.Debug("Start thread");
            var threadId = (string)__threadId;
            Func<bool> function;
            // The loop ends on the first empty queue and the thread exits; the task's bool result
            // is ignored, and an exception from a task is logged and the next task runs.
            while ((function = GetTask(threadId)) != null)
            {
                try
                {
                    function.Invoke();
                }
                catch (Exception e)
                {
                    Logger.Error("Task error {0}", e);
                }
            }
            Logger.Debug("End thread");
        }
        private static Func<bool> GetTask(string threadId)
        {
            // Dequeue uses the same lock as AddTask because Queue is not thread-safe.
            lock (_Tasks)
            {
                var tasks = _Tasks[threadId];
                if (tasks.Count > 0)
                {
                    return tasks.Dequeue();
                }
                lock (_Threads)
                {
                    _Threads.Remove(threadId);
                }
                return null;
            }
        }
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
