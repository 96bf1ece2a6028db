using System;
using System.Threading;
using Windows.Foundation;

namespace Evritra.VantageService.Utilities.WinRTHelper
{
    public static class WinRTAsyncExtensions
    {
        /// <summary>
        /// Blocks the calling thread until the operation completes or the timeout in milliseconds
        /// elapses; -1 waits forever.
        /// </summary>
        public static T Result<T>(this IAsyncOperation<T> op, int timeout = -1)
        {
            using (var sync = new ManualResetEvent(false))
            {
                // Setting Completed on an operation that already finished invokes the handler at
                // once, so the wait does not hang.
                op.Completed = (info, status) =>
                {
                    Signal(sync);
                };
                // The WaitOne result is ignored; on timeout GetResults is still called on an
                // unfinished operation, and errors surface from there.
                sync.WaitOne(timeout);
                return op.GetResults();
            }
        }

        public static TResult Result<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> op, int timeout = -1)
        {
            using (var sync = new ManualResetEvent(false))
            {
                op.Completed = (info, status) =>
                {
                    Signal(sync);
                };
                sync.WaitOne(timeout);
                return op.GetResults();
            }
        }

        /// <summary>
        /// Same wait pattern as Result, for actions that return no value.
        /// </summary>
        public static void Wait(this IAsyncAction act, int timeout = -1)
        {
            using (var sync = new ManualResetEvent(false))
            {
                act.Completed = (info, status) =>
                {
                    Signal(sync);
                };
                sync.WaitOne(timeout);
                // Surfaces an error, a cancellation or an unfinished action, as Result does.
                act.GetResults();
            }
        }

        /// <summary>
        /// Wakes the wait; a completion that comes after the wait timed out finds the event
        /// already disposed and does nothing.
        /// </summary>
        private static void Signal(ManualResetEvent sync)
        {
            try
            {
                sync.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
