// Stand-in for Unity's AsyncOperationHandle<T>: an operation that is already done when handed out.
using System;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    public struct AsyncOperationHandle<TObject>
    {
        public AsyncOperationHandle(TObject result, AsyncOperationStatus status, Exception exception)
        {
            Result = result;
            Status = status;
            OperationException = exception;
        }

        public TObject Result { get; }

        public AsyncOperationStatus Status { get; }

        public Exception OperationException { get; }

        /// <summary>
        /// Returns at once; Unity's blocks until the operation finishes.
        /// </summary>
        public TObject WaitForCompletion() => Result;
    }
}
