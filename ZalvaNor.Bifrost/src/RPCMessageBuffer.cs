/*
 * Defers send actions while a derived class marks RPCs as not ready, and replays them in the order
 * they were queued once the flag turns true again. The flag starts true, so nothing is queued
 * until a subclass clears it.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost
{
    public class RPCMessageBuffer
    {
        private bool _rpcReadyToBeSent = true;
        protected bool RPCReadyToBeSent
        {
            get => _rpcReadyToBeSent;
            set
            {
                // The field is set before the flush, so replayed sends see the flag true and send
                // instead of queueing themselves again.
                _rpcReadyToBeSent = value;
                if (!value) return;
                _bufferedMessagesLock.ExecuteWithLock(() =>
                {
                    foreach (var messageAction in _bufferedMessages)
                    {
                        messageAction();
                    }
                    _bufferedMessages.Clear();
                });
            }
        }

        private readonly List<Action> _bufferedMessages = new List<Action>();
        private readonly SmartLock _bufferedMessagesLock = new SmartLock();

        protected void AddToBuffer(Action action)
        {
            _bufferedMessagesLock.ExecuteWithLock(() =>
            {
                _bufferedMessages.Add(action);
            });
        }
    }
}
