/*
 * Adapts a WPF Dispatcher to ISynchronizeInvoke so that delegates run on the dispatcher's thread.
 * BeginInvoke queues the call and returns a DispatcherAsyncResult, and EndInvoke blocks on the
 * wrapped operation to get its result.
 */
using System;
using System.Windows.Threading;

namespace BelreVan.Service
{
    internal class DispatcherSynchronizingObject : System.ComponentModel.ISynchronizeInvoke
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherSynchronizingObject(Dispatcher dispatcher) => _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        /// <summary>
        /// Reported as true whatever the calling thread is.
        /// </summary>
        public bool InvokeRequired => true;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            return new DispatcherAsyncResult(_dispatcher.BeginInvoke(method, args));
        }

        public object EndInvoke(IAsyncResult result)
        {
            // A result not made by BeginInvoke gives null here, so nothing is waited on and null
            // is returned.
            var operation = (result as DispatcherAsyncResult)?.AsyncState as DispatcherOperation;
            operation?.Wait();
            return operation?.Result;
        }

        public object Invoke(Delegate method, object[] args) => _dispatcher.Invoke(method, args);
    }
}
