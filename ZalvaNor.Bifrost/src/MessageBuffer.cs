/*
 * Hands out slices of one fixed 1 MiB byte array to concurrent writers and readers of
 * length-prefixed messages. A writer reserves space with WriteIntoBuffer, fills the returned chunk
 * and reports it with MessageChunkWasWritten; only then does _writePosition move past it, and only
 * up to the lowest chunk still being written. Readers take complete messages with GetNextMessage
 * and release them with MessageChunkWasRead, which moves _readPosition the same way. With no chunk
 * outstanding, CleanUpBuffer rewinds or compacts the array, and _signalEvent wakes writers blocked
 * for space. Every cursor change happens under _lock.
 */
using System.Collections.Generic;
using System.Threading;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost
{
    public class MessageBuffer
    {
        private const int BUFFER_LENGTH = 1024 * 1024;
        private readonly byte[] _buffer = new byte[BUFFER_LENGTH];

        /// <summary>
        /// Start of the oldest chunk still being read; bytes before it may be reused.
        /// </summary>
        private int _readPosition;
        /// <summary>
        /// End of completely written data; bytes from _nextChunkReadPosition up to here may be
        /// parsed as messages.
        /// </summary>
        private int _writePosition;
        /// <summary>
        /// Where GetNextMessage parses the next length prefix.
        /// </summary>
        private int _nextChunkReadPosition;
        /// <summary>
        /// Where the next WriteIntoBuffer reservation begins.
        /// </summary>
        private int _nextChunkWritePosition;
        private readonly List<MessageBufferChunk> _readingChunks = new List<MessageBufferChunk>();
        private readonly List<MessageBufferChunk> _writingChunks = new List<MessageBufferChunk>();


        private readonly SmartReadWriteLock _lock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Manual-reset event set whenever a chunk is released, so a writer waiting for space
        /// checks again.
        /// </summary>
        private readonly ManualResetEvent _signalEvent = new ManualResetEvent(false);

        /// <summary>
        /// Invoked by MessageChunkWasWritten after the lock is released, when a whole message is
        /// ready for GetNextMessage.
        /// </summary>
        public RegistrableAction NextMessageCanBeReadAction { get; } = new RegistrableAction();

        public MessageBufferChunk GetNextMessage()
        {
            return _lock.ExecuteWithWriteLock(() =>
            {
                // Bytes written but not yet handed to a reader; fewer than 2 means even the length
                // prefix is incomplete.
                var availableReadPosition = _writePosition - _nextChunkReadPosition;
                if (availableReadPosition < 2)
                {
                    return null; // wait for (next) message
                }

                // The chunk spans messageLength bytes starting at the prefix itself, so the value
                // counts its own two bytes.
                var messageLength = ByteConverter.ReadUInt16(_buffer, _nextChunkReadPosition);
                if (messageLength < 2)
                {
                    // A length below 2 cannot cover its own prefix, so just those two bytes are
                    // skipped, and when no reader holds a chunk _readPosition follows so they
                    // count as read.
                    _nextChunkReadPosition += 2;
                    if (_readingChunks.Count == 0)
                    {
                        _readPosition = _nextChunkReadPosition;
                    }
                    Log.LogError("[MessageBuffer] Message Length should never be < 2! MessageLength: " + messageLength);
                    return null;
                }

                // Example: 10 bytes available and a prefix of 6 give a chunk at [0, 6) and move
                // the parse position to 6; 4 bytes left with a prefix of 8 return null until more
                // is written.
                if (availableReadPosition < messageLength)
                {
                    return null; // wait for (next) message
                }

                // The chunk shares _buffer, so its bytes stay in place until MessageChunkWasRead
                // lets CleanUpBuffer reuse them.
                var chunk = new MessageBufferChunk(_buffer, _nextChunkReadPosition, messageLength);
                _readingChunks.Add(chunk);
                _nextChunkReadPosition += messageLength;
                return chunk;
            });
        }

        public void MessageChunkWasRead(MessageBufferChunk chunk)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                // chunk was already read
                if (!_readingChunks.Contains(chunk))
                {
                    // Chunks are matched by reference, since MessageBufferChunk does not override
                    // Equals, so a second call with the same chunk ends here.
                    return;
                }

                // remove from reading chunks
                _readingChunks.Remove(chunk);

                // if not first chunk => return
                if (_readPosition != chunk.Index)
                {
                    return;
                }

                // The oldest chunk was released: with none left the read cursor jumps to the parse
                // position and cleanup may run; otherwise it moves to the lowest Index still being
                // read, so chunks released out of order free space only once every earlier one is
                // released.
                if (_readingChunks.Count == 0)
                {
                    _readPosition = _nextChunkReadPosition;
                    CleanUpBuffer();
                }
                else
                {
                    _readPosition = int.MaxValue;
                    foreach (var readingChunk in _readingChunks)
                    {
                        if (readingChunk.Index < _readPosition)
                        {
                            _readPosition = readingChunk.Index;
                        }
                    }
                }
                _signalEvent.Set();
            });
        }

        public MessageBufferChunk WriteIntoBuffer(int messageLength)
        {
            // A message larger than the whole array can never fit and gets null, as do zero or
            // negative lengths.
            if (messageLength > BUFFER_LENGTH)
            {
                return null;
            }
            if (messageLength <= 0)
            {
                return null;
            }

            // Taken by hand rather than through ExecuteWithWriteLock, because the wait loop has to
            // release and retake it.
            _lock.EnterWriteLock();

            try
            {
                var bufferSpaceLeft = BUFFER_LENGTH - _nextChunkWritePosition;

                // Free space is counted only after _nextChunkWritePosition, so a writer waits
                // until CleanUpBuffer has rewound or compacted the array.
                while (bufferSpaceLeft < messageLength)
                {
                    // Reset runs while the lock is still held, so a Set from a releaser running
                    // after ExitWriteLock leaves the event signalled and WaitOne does not miss it.
                    _signalEvent.Reset();
                    _lock.ExitWriteLock();
                    _signalEvent.WaitOne();
                    _lock.EnterWriteLock();

                    bufferSpaceLeft = BUFFER_LENGTH - _nextChunkWritePosition;
                }

                // The caller fills this slice and passes the same instance to
                // MessageChunkWasWritten.
                var chunk = new MessageBufferChunk(_buffer, _nextChunkWritePosition, messageLength);
                _writingChunks.Add(chunk);
                _nextChunkWritePosition += messageLength;

                return chunk;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public void MessageChunkWasWritten(MessageBufferChunk chunk)
        {
            if (_lock.ExecuteWithWriteLock(() =>
            {
                // chunk was already written
                if (!_writingChunks.Contains(chunk))
                {
                    return false;
                }

                // remove from writing chunks
                _writingChunks.Remove(chunk);

                // if not first chunk => return
                if (_writePosition != chunk.Index)
                {
                    return false;
                }

                // Same cursor rule as in MessageChunkWasRead, applied to _writePosition.
                if (_writingChunks.Count == 0)
                {
                    _writePosition = _nextChunkWritePosition;
                    CleanUpBuffer();
                }
                else
                {
                    _writePosition = int.MaxValue;
                    foreach (var writingChunk in _writingChunks)
                    {
                        if (writingChunk.Index < _writePosition)
                        {
                            _writePosition = writingChunk.Index;
                        }
                    }
                }

                _signalEvent.Set();

                // Repeats GetNextMessage's checks without taking a chunk, to decide whether a
                // whole message is now readable.
                var availableReadPosition = _writePosition - _nextChunkReadPosition;
                if (availableReadPosition < 2)
                {
                    return false; // wait for (next) message
                }

                var messageLength = ByteConverter.ReadUInt16(_buffer, _nextChunkReadPosition);
                if (messageLength < 2)
                {
                    // A malformed prefix is skipped exactly as in GetNextMessage.
                    _nextChunkReadPosition += 2;
                    if (_readingChunks.Count == 0)
                    {
                        _readPosition = _nextChunkReadPosition;
                    }
                    Log.LogError("[MessageBuffer] Message Length should never be < 2! MessageLength: " + messageLength);
                    return false;
                }

                if (availableReadPosition < messageLength)
                {
                    return false; // wait for (next) message
                }

                return true;
            }))
            {
                // Runs after ExecuteWithWriteLock has returned, so a handler calling
                // GetNextMessage does not try to take _lock while it is still held.
                NextMessageCanBeReadAction.Invoke();
            }
        }

        /// <summary>
        /// Called only with _lock held; it moves nothing while any chunk is reserved or being read.
        /// </summary>
        private void CleanUpBuffer()
        {
            // cannot be cleaned when there's still something to read
            if (_writingChunks.Count > 0 || _readingChunks.Count > 0)
            {
                return;
            }

            // nothing was read => no need to clean up
            if (_readPosition <= 0)
            {
                return;
            }

            // => all messages were read
            if (_writePosition == _readPosition)
            {
                // Everything written was read, so all four cursors rewind to zero without copying.
                _readPosition = 0;
                _writePosition = 0;
                _nextChunkReadPosition = 0;
                _nextChunkWritePosition = 0;
                return;
            }

            // move memory forward
            System.Array.Copy(_buffer, _readPosition, _buffer, 0, _writePosition - _readPosition);
            _writePosition -= _readPosition;
            _nextChunkWritePosition = _writePosition;
            _readPosition = 0;
            _nextChunkReadPosition = 0;
        }

        /// <summary>
        /// A view of Length bytes at Index in the shared array; it copies nothing and is identified
        /// by reference.
        /// </summary>
        public class MessageBufferChunk
        {
            public byte[] Buffer { get; }
            public int Index { get; }
            public int Length { get; }

            public MessageBufferChunk(byte[] buffer, int index, int length)
            {
                Buffer = buffer;
                Index = index;
                Length = length;
            }
        }
    }
}
