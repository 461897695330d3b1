/*
 * Wraps a WPF DispatcherOperation as an IAsyncResult. AsyncState returns the operation itself,
 * which DispatcherSynchronizingObject.EndInvoke unwraps to wait for it and read its result.
 */
using System;
using System.Windows.Threading;

namespace BelreVan.Service
{
    internal class DispatcherAsyncResult : IAsyncResult
    {
        private readonly DispatcherOperation _dispatcherOperation;

        public DispatcherAsyncResult(DispatcherOperation dispatcherOperation) => _dispatcherOperation = dispatcherOperation;

        public object AsyncState => _dispatcherOperation;
        public System.Threading.WaitHandle AsyncWaitHandle => null;
        public bool CompletedSynchronously => false;
        public bool IsCompleted => _dispatcherOperation.Status == DispatcherOperationStatus.Completed;
    }
}
