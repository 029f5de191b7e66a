// Stand-in for the maker's utility library VZUtils, which can't be had: the cancelable task
// and the queued dispatcher.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace VZUtils
{
    /// <summary>
    /// Runs an action in the background; Cancel stops it from starting if it has not yet.
    /// </summary>
    public class CancelableTask
    {
        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

        public Task Task { get; private set; }

        public static CancelableTask StartNew(Action action)
        {
            var task = new CancelableTask();
            task.Task = Task.Factory.StartNew(action, task.tokenSource.Token);
            return task;
        }

        public void Cancel()
        {
            tokenSource.Cancel();
        }
    }

    /// <summary>
    /// Keeps a list of handlers and runs queued actions one after another, in order, on a
    /// background worker.
    /// </summary>
    public abstract class BaseDispatcher<T>
    {
        /// <summary>
        /// Replaced, never changed in place, so a running action can walk it safely.
        /// </summary>
        protected List<T> handlers;
        private readonly BlockingCollection<Action> actions;

        protected BaseDispatcher(int handlerCapacity, int queueCapacity)
        {
            handlers = new List<T>(handlerCapacity);
            actions = new BlockingCollection<Action>(queueCapacity);
            new Thread(Work) { IsBackground = true, Name = GetType().Name }.Start();
        }

        public void AddHandler(T handler)
        {
            lock (actions)
            {
                handlers = new List<T>(handlers) { handler };
            }
        }

        public void RemoveHandler(T handler)
        {
            lock (actions)
            {
                var list = new List<T>(handlers);
                list.Remove(handler);
                handlers = list;
            }
        }

        /// <summary>
        /// Blocks while the queue is full.
        /// </summary>
        protected void EnqueueAction(Action action)
        {
            actions.Add(action);
        }

        private void Work()
        {
            foreach (var action in actions.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }
        }
    }
}
