/*
 * Forwards progress, encryption-progress and completion events to the registered ProgressListener
 * handlers through one shared instance. Each broadcast is wrapped in an action handed to the base
 * dispatcher's EnqueueAction instead of calling listeners directly.
 */
using System;
using VZUtils;

namespace TaldeFen
{
    /// <summary>
    /// 调度器 - 进度
    /// </summary>
    public class ProgressDispatcher : BaseDispatcher<ProgressListener>
    {
        /// <summary>
        /// Lazy delays construction until Instance is first read, and its default mode is
        /// thread-safe, so the private constructor runs once.
        /// </summary>
        private static readonly Lazy<ProgressDispatcher> lazy = new Lazy<ProgressDispatcher>(() => new ProgressDispatcher());
        public static ProgressDispatcher Instance { get { return lazy.Value; } }

        private ProgressDispatcher() : base(10, 10)
        {
        }

        public void OnProgress(String id, ProgressType type, int precent, Exception ex)
        {
            EnqueueAction(() =>
            {
                // The handlers field is read when the queued action runs, not when OnProgress is
                // called.
                this.handlers.ForEach(handler => handler.OnProgress(id, type, precent, ex));
            });
        }
        public void OnEncryptionProgress(String id, ProgressType type, int precent, Exception ex)
        {
            EnqueueAction(() =>
            {
                this.handlers.ForEach(handler => handler.OnEncryptionProgress(id, type, precent, ex));
            });
        }

        public void OnComplete(String id, ProgressType type, Exception ex)
        {
            EnqueueAction(() =>
            {
                this.handlers.ForEach(handler => handler.OnComplete(id, type, ex));
            });
        }
    }
}
