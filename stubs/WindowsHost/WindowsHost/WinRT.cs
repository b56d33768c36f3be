// Stands in for the WinRT projections (CsWinRT) the app names: Windows.Foundation (IAsyncAction,
// TypedEventHandler), Windows.Graphics.SizeInt32, WinRT.Interop.WindowNative and the awaiter of
// System.WindowsRuntimeSystemExtensions.

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncAction
    {
    }

    internal sealed class AsyncAction(Task task) : IAsyncAction
    {
        public Task Task { get; } = task;
    }
}

namespace Windows.Graphics
{
    public struct SizeInt32
    {
        public int Width;
        public int Height;

        public SizeInt32(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static nint GetWindowHandle(object target) => ((Microsoft.UI.Xaml.Window)target).Handle;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only an AsyncAction made in this stub can be awaited, since any other IAsyncAction fails
        /// the cast; the real extension awaits any IAsyncAction.
        /// </summary>
        public static System.Runtime.CompilerServices.TaskAwaiter GetAwaiter(this global::Windows.Foundation.IAsyncAction action) =>
            ((global::Windows.Foundation.AsyncAction)action).Task.GetAwaiter();
    }
}
