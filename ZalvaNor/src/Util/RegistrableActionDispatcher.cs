/*
 * Hands a delegate and its argument values to the main thread by wrapping the call in a
 * parameterless lambda and passing that to RegistrableActionDelegates.EnqueueOnMainThread. The
 * generic classes for one to three arguments capture the values when the call is queued. If no
 * enqueue hook is set, the ?. call does nothing and the work is dropped without a log entry. A
 * null action is logged, and the ?. inside the lambda then makes the queued item do nothing when
 * run.
 */
using System;

namespace ZalvaNor.Util
{
    public static class RegistrableActionDispatcher
    {
        public static void InvokeOnMainThread(Action action)
        {
            if (action == null)
                Log.LogError("[RegistrableActionDelegates] Can't invoke null action!");

            // The null check inside the lambda means a null action becomes a queued no-op instead
            // of a NullReferenceException on the main thread.
            RegistrableActionDelegates.EnqueueOnMainThread?.Invoke(() => action?.Invoke());
        }

        /// <summary>
        /// Queues a call to the delegate's BeginInvoke, so the main thread only starts the action
        /// asynchronously with the given callback and state object rather than running it itself.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action, AsyncCallback asyncCallback, object obj)
        {
            if (action == null)
                Log.LogError("[RegistrableActionDelegates] Can't begin invoke null action!");

            RegistrableActionDelegates.EnqueueOnMainThread?.Invoke(() => action?.BeginInvoke(asyncCallback, obj));
        }
    }

    public static class RegistrableActionDispatcher<T1>
    {
        /// <summary>
        /// value is captured in the closure; for a reference type the main thread sees the object's
        /// state at run time, not at enqueue time.
        /// </summary>
        public static void InvokeOnMainThread(Action<T1> action, T1 value)
        {
            if (action == null)
                Log.LogError("[RegistrableActionDelegates] Can't invoke null action!");

            RegistrableActionDelegates.EnqueueOnMainThread?.Invoke(() => action?.Invoke(value));
        }

        public static void BeginInvokeOnMainThread(Action<T1> action, T1 value, AsyncCallback asyncCallback, object obj)
        {
            if (action == null)
                Log.LogError("[RegistrableActionDelegates] Can't begin invoke null action!");

            RegistrableActionDelegates.EnqueueOnMainThread?.Invoke(() => action?.BeginInvoke(value, asyncCallback, obj));
        }
    }

    public static class RegistrableActionDispatcher<T1, T2>
    {
        /// <summary>
        /// Both values are captured at enqueue time and applied in order when the main thread runs
        /// the item.
        /// </summary>
        public static void InvokeOnMainThread(Action<T1, T2> action, T1 valueOne, T2 valueTwo)
        {
            if (action == null)
                Log.LogError("[RegistrableActionDelegates] Can't invoke null action!");

            RegistrableActionDelegates.EnqueueOnMainThread?.Invoke(() => action?.Invoke(valueOne,valueTwo));
        }

        public static void BeginInvokeOnMainThread(Action<T1, T2> action, T1 valueOne, T2 valueTwo, AsyncCallback asyncCallback, object obj)
        {
            if (action == null)
                Log.LogError("[RegistrableActionDelegates] Can't begin invoke null action!");

            RegistrableActionDelegates.EnqueueOnMainThread?.Invoke(() => action?.BeginInvoke(valueOne, valueTwo, asyncCallback, obj));
        }
    }

    public static class RegistrableActionDispatcher<T1, T2, T3>
    {
        public static void InvokeOnMainThread(Action<T1, T2, T3> action, T1 valueOne, T2 valueTwo, T3 valueThree)
        {
            if (action == null)
                Log.LogError("[RegistrableActionDelegates] Can't invoke null action!");

            RegistrableActionDelegates.EnqueueOnMainThread?.Invoke(() => action?.Invoke(valueOne, valueTwo, valueThree));
        }

        public static void BeginInvokeOnMainThread(Action<T1, T2, T3> action, T1 valueOne, T2 valueTwo, T3 valueThree, AsyncCallback asyncCallback, object obj)
        {
            if (action == null)
                Log.LogError("[RegistrableActionDelegates] Can't begin invoke null action!");

            RegistrableActionDelegates.EnqueueOnMainThread?.Invoke(() => action?.BeginInvoke(valueOne, valueTwo, valueThree, asyncCallback, obj));
        }
    }
}
