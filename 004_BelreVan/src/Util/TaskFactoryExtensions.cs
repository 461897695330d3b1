/*
 * Runs a function on its own STA background thread and passes its result or exception to the
 * caller through a TaskCompletionSource's task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelreVan.Util
{
    public static class TaskFactoryExtensions
    {
        /// <summary>Runs the function on a new single-threaded-apartment thread, as the policy editing COM objects need.</summary>
        public static Task<T> StartNewSta<T>(this TaskFactory factory, Func<T> function)
        {
            var completion = new TaskCompletionSource<T>();
            // A new thread on each call, since pool threads are MTA and their apartment can't be
            // changed; it is a background thread, so a function still running won't keep the
            // process alive.
            var thread = new Thread(() =>
            {
                try
                {
                    completion.SetResult(function());
                }
                catch (Exception e)
                {
                    completion.SetException(e);
                }
            }) { IsBackground = true };
            // This must come before Start, after which the apartment can no longer be set.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }
    }
}
