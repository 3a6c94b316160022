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
            }

            lock (_Threads)
            {
                // A worker that found its queue empty has ended, so a dead thread is replaced. A
                // worker that has found the queue empty but not yet ended can miss a task added
                // then.
                if (!_Threads.ContainsKey(threadId) || !_Threads[threadId].IsAlive)
                {
                    _Threads[threadId] = new Thread(WorkThread);
                    _Threads[threadId].Start(_Tasks[threadId]);
                }
            }
        }

        private static void WorkThread(object __tasks)
        {
            Logger.Debug("Start thread");
            var tasks = (Queue<Func<bool>>)__tasks;
            Func<bool> function;
            // The loop ends on the first empty queue and the thread exits; the task's bool result
            // is ignored and an exception from a task is not caught here.
            while ((function = GetTask(tasks)) != null)
            {
                function.Invoke();
            }
            Logger.Debug("End thread");
        }
        private static Func<bool> GetTask(Queue<Func<bool>> tasks)
        {
            // Dequeue uses the same lock as AddTask because Queue is not thread-safe.
            lock (_Tasks)
            {
                if (tasks.Count > 0)
                {
                    return tasks.Dequeue();
                }
                return null;
            }
        }
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
