/*
 * A static delegate that stays null until assigned; callers pass it an action to enqueue.
 */
using System;

namespace ZalvaNor.Util {
    public static class RegistrableActionDelegates {
        
        public delegate void EnqueueOnMainThreadDelegate(Action action);
        public static EnqueueOnMainThreadDelegate EnqueueOnMainThread;
    }
}
