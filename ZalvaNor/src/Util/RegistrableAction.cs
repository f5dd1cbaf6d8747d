/*
 * Raises an event to listeners held in two containers: one whose listeners run synchronously on
 * the thread that calls Invoke, and one whose listeners are passed to
 * RegistrableActionDispatcher.InvokeOnMainThread. The same shape repeats for zero to five
 * arguments. The constructor builds both containers around one shared SmartLock. Invoke pulls
 * combined delegates out of each container and calls or dispatches them, and BeginInvoke runs
 * Invoke on a thread-pool task. In the generic versions the first argument is also the key that
 * selects per-key listeners, and the other arguments only pass through to value listeners.
 */
using System;
using System.Threading.Tasks;

namespace ZalvaNor.Util {
   /// <summary>
   /// Parameterless variant: its containers are the non-generic RegistrableActionContainer, so
   /// there is no key and only plain Action delegates are fetched.
   /// </summary>
   public class RegistrableAction {
      public RegistrableActionContainer Listener { get; }
      public RegistrableActionContainer ListenerOnMainThread { get; }

      /// <summary>
      /// One lock instance is handed to both containers, so their ExecuteWithLock sections go
      /// through the same SmartLock rather than one each.
      /// </summary>
      private SmartLock _lock = new SmartLock();

      public RegistrableAction() {
         Listener = new RegistrableActionContainer(_lock);
         ListenerOnMainThread = new RegistrableActionContainer(_lock);
      }

      /// <summary>
      /// Direct listeners run first, synchronously, and the main-thread ones are handed to the
      /// dispatcher after. If a direct listener throws, the exception leaves Invoke and the
      /// main-thread listeners are neither fetched nor dispatched. Virtual, so BeginInvoke also
      /// runs any override.
      /// </summary>
      public virtual void Invoke() {
         Listener.GetActionsAndDeleteSingleUseActions()?.Invoke();

         Action listenersOnMainThread = ListenerOnMainThread.GetActionsAndDeleteSingleUseActions();
         if(listenersOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(listenersOnMainThread);
         }
      }

      /// <summary>
      /// Task.Run puts Invoke on a thread-pool thread and the returned Task is discarded, so the
      /// caller does not wait and an exception from a listener is stored in that task instead of
      /// reaching the caller.
      /// </summary>
      public void BeginInvoke() {
         Task.Run(Invoke);
      }
   }

   /// <summary>
   /// One-argument variant: the argument is both the key for per-key listeners and the value given
   /// to value listeners.
   /// </summary>
   public class RegistrableAction<T1> {
      public RegistrableActionContainer<T1> Listener { get; }
      public RegistrableActionContainer<T1> ListenerOnMainThread { get; }

      private SmartLock _lock = new SmartLock();

      public RegistrableAction() {
         Listener = new RegistrableActionContainer<T1>(_lock);
         ListenerOnMainThread = new RegistrableActionContainer<T1>(_lock);
      }

      public virtual void Invoke(T1 type) {
         // A null key returns before any container is queried, so no listener runs and nothing is
         // taken out of either container.
         if(type == null) return;

         // Delegate + keeps order and treats null as empty: with a general listener A and a
         // listener B for this key, the result is A then B; if both are null the result is null
         // and the ?. call is skipped.
         Action listeners = Listener.GetActionsAndDeleteSingleUseActions() + Listener.GetActionsAndDeleteSingleUseActions(type);
         listeners?.Invoke();

         // Value listeners receive the key itself as their argument, and they run only after every
         // parameterless listener above has returned.
         Action<T1> listenersWithValue = Listener.GetActionsWithValueAndDeleteSingleUseActions() + Listener.GetActionsWithValueAndDeleteSingleUseActions(type);
         listenersWithValue?.Invoke(type);

         // Starting from null and using += gives the same combination as +, general listeners
         // first and per-key ones after.
         Action listenersOnMainThread = null;
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions();
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions(type);
         if(listenersOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(listenersOnMainThread);
         }

         // The two main-thread batches are dispatched separately, parameterless first.
         Action<T1> listenersWithValueOnMainThread = null;
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions();
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions(type);
         if(listenersWithValueOnMainThread != null) {
            // The lambda captures type, so value listeners get the same key whenever the
            // dispatcher calls it.
            RegistrableActionDispatcher.InvokeOnMainThread(() => listenersWithValueOnMainThread(type));
         }
      }

      public void BeginInvoke(T1 type) {
         // The lambda captures the argument so the background Invoke sees the value passed here;
         // as above, the Task is dropped and exceptions stay in it.
         Task.Run(() => {
            Invoke(type);
         });
      }
   }

   /// <summary>
   /// Two-argument variant with the same stages; only the first argument is the key, and value is
   /// forwarded unchanged.
   /// </summary>
   public class RegistrableAction<T1,T2> {
      public RegistrableActionContainer<T1,T2> Listener { get; }
      public RegistrableActionContainer<T1,T2> ListenerOnMainThread { get; }

      private SmartLock _lock = new SmartLock();

      public RegistrableAction() {
         Listener = new RegistrableActionContainer<T1,T2>(_lock);
         ListenerOnMainThread = new RegistrableActionContainer<T1,T2>(_lock);
      }

      public virtual void Invoke(T1 type, T2 value) {
         // Only the key is null-checked; a null value still reaches the listeners.
         if(type == null) return;

         Action listeners = Listener.GetActionsAndDeleteSingleUseActions() + Listener.GetActionsAndDeleteSingleUseActions(type);
         listeners?.Invoke();

         Action<T1,T2> listenersWithValue = Listener.GetActionsWithValueAndDeleteSingleUseActions() + Listener.GetActionsWithValueAndDeleteSingleUseActions(type);
         listenersWithValue?.Invoke(type, value);

         Action listenersOnMainThread = null;
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions();
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions(type);
         if(listenersOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(listenersOnMainThread);
         }

         Action<T1,T2> listenersWithValueOnMainThread = null;
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions();
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions(type);
         if(listenersWithValueOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(() => listenersWithValueOnMainThread(type, value));
         }
      }

      public void BeginInvoke(T1 type, T2 value) {
         Task.Run(() => {
            Invoke(type, value);
         });
      }
   }

   /// <summary>
   /// Three-argument variant: the key picks the per-key listeners, and val1 and val2 are forwarded
   /// as given.
   /// </summary>
   public class RegistrableAction<T1,T2,T3> {
      public RegistrableActionContainer<T1,T2,T3> Listener { get; }
      public RegistrableActionContainer<T1,T2,T3> ListenerOnMainThread { get; }

      private SmartLock _lock = new SmartLock();

      public RegistrableAction() {
         Listener = new RegistrableActionContainer<T1,T2,T3>(_lock);
         ListenerOnMainThread = new RegistrableActionContainer<T1,T2,T3>(_lock);
      }

      public virtual void Invoke(T1 type, T2 val1, T3 val2) {
         if(type == null) return;

         Action listeners = Listener.GetActionsAndDeleteSingleUseActions() + Listener.GetActionsAndDeleteSingleUseActions(type);
         listeners?.Invoke();

         Action<T1,T2,T3> listenersWithValue = Listener.GetActionsWithValueAndDeleteSingleUseActions() + Listener.GetActionsWithValueAndDeleteSingleUseActions(type);
         listenersWithValue?.Invoke(type, val1, val2);

         Action listenersOnMainThread = null;
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions();
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions(type);
         if(listenersOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(listenersOnMainThread);
         }

         Action<T1,T2,T3> listenersWithValueOnMainThread = null;
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions();
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions(type);
         if(listenersWithValueOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(() => listenersWithValueOnMainThread(type, val1, val2));
         }
      }

      public void BeginInvoke(T1 type, T2 val1, T3 val2) {
         Task.Run(() => {
            Invoke(type, val1, val2);
         });
      }
   }

   /// <summary>
   /// Four-argument variant with the same order: direct parameterless, direct value, then the two
   /// main-thread dispatches.
   /// </summary>
   public class RegistrableAction<T1,T2,T3,T4> {
      public RegistrableActionContainer<T1,T2,T3,T4> Listener { get; }
      public RegistrableActionContainer<T1,T2,T3,T4> ListenerOnMainThread { get; }

      private SmartLock _lock = new SmartLock();

      public RegistrableAction() {
         Listener = new RegistrableActionContainer<T1,T2,T3,T4>(_lock);
         ListenerOnMainThread = new RegistrableActionContainer<T1,T2,T3,T4>(_lock);
      }

      public virtual void Invoke(T1 type, T2 val1, T3 val2, T4 val3) {
         if(type == null) return;

         Action listeners = Listener.GetActionsAndDeleteSingleUseActions() + Listener.GetActionsAndDeleteSingleUseActions(type);
         listeners?.Invoke();

         Action<T1,T2,T3,T4> listenersWithValue = Listener.GetActionsWithValueAndDeleteSingleUseActions() + Listener.GetActionsWithValueAndDeleteSingleUseActions(type);
         listenersWithValue?.Invoke(type, val1, val2, val3);

         Action listenersOnMainThread = null;
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions();
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions(type);
         if(listenersOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(listenersOnMainThread);
         }

         Action<T1,T2,T3,T4> listenersWithValueOnMainThread = null;
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions();
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions(type);
         if(listenersWithValueOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(() => listenersWithValueOnMainThread(type, val1, val2, val3));
         }
      }

      public void BeginInvoke(T1 type, T2 val1, T3 val2, T4 val3) {
         Task.Run(() => {
            Invoke(type, val1, val2, val3);
         });
      }
   }

   /// <summary>
   /// Five-argument variant; keying, the null-key return and the ordering match the one-argument
   /// version.
   /// </summary>
   public class RegistrableAction<T1,T2,T3,T4,T5> {
      public RegistrableActionContainer<T1,T2,T3,T4,T5> Listener { get; }
      public RegistrableActionContainer<T1,T2,T3,T4,T5> ListenerOnMainThread { get; }

      private SmartLock _lock = new SmartLock();

      public RegistrableAction() {
         Listener = new RegistrableActionContainer<T1,T2,T3,T4,T5>(_lock);
         ListenerOnMainThread = new RegistrableActionContainer<T1,T2,T3,T4,T5>(_lock);
      }

      public virtual void Invoke(T1 type, T2 val1, T3 val2, T4 val3, T5 val4) {
         if(type == null) return;

         Action listeners = Listener.GetActionsAndDeleteSingleUseActions() + Listener.GetActionsAndDeleteSingleUseActions(type);
         listeners?.Invoke();

         Action<T1,T2,T3,T4,T5> listenersWithValue = Listener.GetActionsWithValueAndDeleteSingleUseActions() + Listener.GetActionsWithValueAndDeleteSingleUseActions(type);
         listenersWithValue?.Invoke(type, val1, val2, val3, val4);

         Action listenersOnMainThread = null;
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions();
         listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions(type);
         if(listenersOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(listenersOnMainThread);
         }

         Action<T1,T2,T3,T4,T5> listenersWithValueOnMainThread = null;
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions();
         listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions(type);
         if(listenersWithValueOnMainThread != null) {
            RegistrableActionDispatcher.InvokeOnMainThread(() => listenersWithValueOnMainThread(type, val1, val2, val3, val4));
         }
      }

      /// <summary>
      /// Runs Invoke with all five arguments on a thread-pool task that nobody awaits.
      /// </summary>
      public void BeginInvoke(T1 type, T2 val1, T3 val2, T4 val3, T5 val4) {
         Task.Run(() => {
            Invoke(type, val1, val2, val3, val4);
         });
      }
   }
}
