/*
 * Keeps an ordered list of channel processors and runs callers' code against it under one
 * SmartLock. Registration keeps the list sorted by GetProcessorOrder. Invoke hands the callback
 * the live list itself, so callers walk the processors in that order while the lock is held.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost.Channel
{
	public class BifrostChannelListener
	{
        public delegate void InvokeProcessorsAction(List<IBifrostChannelProcessor> processors);
        public delegate bool InvokeProcessorsFunc(List<IBifrostChannelProcessor> processors);

        private readonly List<IBifrostChannelProcessor> _processors = new List<IBifrostChannelProcessor>();
        private SmartLock _lock = new SmartLock();

		public void RegisterListener(IBifrostChannelProcessor processor) 
        {
            if(processor == null) throw new ArgumentNullException();

            _lock.ExecuteWithLock(() => 
            {
                // A processor already in the list is ignored, so registering it twice still leaves
                // one entry.
                if(_processors.Contains(processor)) return;

                var addIndex = -1;
                // Finds the first processor with a strictly greater order, so equal orders go
                // after existing ones: a list A(1), B(3), D(5) plus a new C(3) becomes A, B, C, D.
                for(var i = 0; i < _processors.Count; ++i)
                {
                    if(processor.GetProcessorOrder() < _processors[i].GetProcessorOrder())
                    {
                        addIndex = i;
                        break;
                    }
                }

                if(addIndex >= 0) 
                {
                    _processors.Insert(addIndex, processor);
                } else 
                {
                    _processors.Add(processor);
                }
            });
        }

        public void DeregisterListener(IBifrostChannelProcessor processor) 
        {
            if(processor == null) throw new ArgumentNullException();

            _lock.ExecuteWithLockConcurrent(() => 
            {
                _processors.Remove(processor);
            });
        }

        public bool Invoke(InvokeProcessorsFunc call)
        {
            return _lock.ExecuteWithLock(() => call(_processors));
        }

        public void Invoke(InvokeProcessorsAction call)
        {
            _lock.ExecuteWithLock(() => call(_processors));
        }
	}
}
