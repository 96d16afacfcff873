// Stand-in for Windows.Foundation (IAsyncOperation, TypedEventHandler) and for the task bridge
// System.WindowsRuntimeSystemExtensions (AsTask, GetAwaiter) for the net10.0 flavour; the real
// program uses the Windows SDK. Only the members the project calls.
#nullable disable
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) =>
            ((Dashboard.Stubs.AsyncOperation<TResult>)source).Task;

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken) =>
            source.AsTask().WaitAsync(cancellationToken);

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) =>
            source.AsTask().GetAwaiter();
    }
}

namespace Dashboard.Stubs
{
    /// <summary>An operation of the stand-in: work run on the thread pool, as Windows completes its own.</summary>
    internal sealed class AsyncOperation<T>(Task<T> task) : IAsyncOperation<T>
    {
        internal Task<T> Task { get; } = task;
    }

    internal static class Op
    {
        internal static IAsyncOperation<T> Run<T>(Func<T> work) => new AsyncOperation<T>(Task.Run(work));
    }
}
