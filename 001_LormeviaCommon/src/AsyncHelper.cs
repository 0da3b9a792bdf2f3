using System;
using System.Threading.Tasks;

namespace Lormevia.Common
{
    public static class AsyncHelper
    {
        /// <summary>
        /// Runs the asynchronous work on the thread pool and waits for it, so that a caller on the UI
        /// thread cannot deadlock on its own synchronization context.
        /// </summary>
        public static void RunSync(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();

        public static T RunSync<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();
    }
}
