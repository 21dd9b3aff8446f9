/*
 * Schedules delayed actions for diagrams and offers small value checks. SetTimeout and Debounce
 * both wait on a cancellable Task.Delay, then run the action directly or post it to the Avalonia
 * UI dispatcher when the diagram's control is reached from another thread. Debounce keeps one
 * pending cancellation source per action and diagram pair in a shared concurrent dictionary, so
 * each new call cancels the earlier wait. With a null diagram, neither method ever runs its
 * action.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Northwoods.Go
{
    [Undocumented]
	public static class Util
	{
        /// <summary>
        /// A new Debounce call for the same pair replaces the stored source and cancels the old
        /// one; the entry is removed once a wait finishes.
        /// </summary>
        private static ConcurrentDictionary<(Action action, Diagram diagram), CancellationTokenSource> _DebounceTokens
            = new ConcurrentDictionary<(Action action, Diagram diagram), CancellationTokenSource>();
        /// <summary>
        /// Runs the action after the given delay, on the UI thread of the diagram's control, unless it was cancelled.
        /// </summary>
        /// <param name="action">The action to run.</param>
        /// <param name="delay">The delay in milliseconds.</param>
        /// <param name="srcDiagram">The diagram whose control determines the thread; nothing runs when null.</param>
        /// <returns>The source that can cancel the pending action.</returns>
        public static CancellationTokenSource SetTimeout(Action action, int delay, Diagram? srcDiagram = null)
        {
            var timer = new CancellationTokenSource();

            Task.Delay(delay, timer.Token).ContinueWith(t =>
            {
                // A cancelled delay still runs this continuation with IsCanceled set, so
                // ClearTimeout lands here and returns before running the action.
                if (!t.IsCompleted || t.IsCanceled || t.IsFaulted) return;
                if (srcDiagram == null) return;
                var ctrl = srcDiagram.Control;
                // CheckAccess is false off the control's UI thread, so the action is queued at
                // background priority; with no control it runs on the continuation's thread.
                if (ctrl != null && !ctrl.CheckAccess())
                {
                    global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(action, global::Avalonia.Threading.DispatcherPriority.Background);
                }
                else
                {
                    action();
                }
            });

            return timer;
        }

        public static void ClearTimeout(CancellationTokenSource cts)
        {
            cts.Cancel();
        }

        public static void Debounce(Action action, int wait = 300, Diagram? srcDiagram = null)
        {
            // For example, calls at 0 ms and 200 ms with wait 300 cancel the first delay, so the
            // action runs once, about 500 ms after the first call.
            var delayToken = _DebounceTokens.AddOrUpdate((action, srcDiagram),
                key => new CancellationTokenSource(),
                (key, token) =>
                {
                    token.Cancel();
                    return new CancellationTokenSource();
                });
            Task.Delay(wait, delayToken.Token).ContinueWith(t =>
            {
                if (!t.IsCompleted || t.IsCanceled || t.IsFaulted) return;
                // Removing the entry lets the next call take the add branch with a fresh source
                // rather than cancel a finished one.
                _DebounceTokens.TryRemove((action, srcDiagram), out _);
                if (srcDiagram == null) return;
                var ctrl = srcDiagram.Control;
                if (ctrl != null && !ctrl.CheckAccess())
                {
                    // Unlike SetTimeout, this posts at the dispatcher's default priority.
                    global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(action);
                }
                else
                {
                    action();
                }
            });
        }

        public static bool IsFinite(double d) => double.IsFinite(d);

        public static bool IsSimpleType(object o)
        {
            if (o == null) return true;

            var t = o.GetType();

            // Primitive types cover bool, char and the built-in numeric types except decimal,
            // which is checked separately.
            return t.IsPrimitive
                   || t.IsEnum
                   || t == typeof(decimal)
                   || t == typeof(string)
                   || t == typeof(DateTime)
                   || t == typeof(DateTimeOffset)
                   || t == typeof(TimeSpan)
                   || t == typeof(Guid)
                   || (t.IsGenericType
                       && t.GetGenericTypeDefinition() == typeof(Nullable<>)
                       && IsSimpleType(t.GetGenericArguments()[0]));
        }
    }
}
