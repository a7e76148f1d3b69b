/*
 * A single process-wide queue of 128 records, 512 bytes each. processQ drains at most 16 records
 * per call and runs each record's own callback, so a long backlog is worked off over several
 * calls.
 */
using System;
using Microsoft.SPOT;

namespace SWModules
{
    public sealed class MessageQueue : FIFOQueue
    {
        #region State queue Memory
        private const byte MaxQueueProcess = 16;
        private const int depth = 128;
        public const int width = 512;
        #endregion

        #region Constructor
        private MessageQueue() : base(depth, width) { }
        #endregion

        #region Overridden Members
        public override void processQ()
        {
            for (byte i = 0; i < MaxQueueProcess; i++)
            {
                if (Count > 0)
                {
                    // Q message
                    _qRecord = Dequeue();
                    _qRecord.processMessage(_qRecord);
                }
                else return;
            }
        }
        #endregion

        #region Singleton Implementation
        private static MessageQueue _instance;
        public static MessageQueue Instance
        {
            get
            {
                // The queue is created on first access, and every later caller gets the same one.
                _instance = _instance ?? new MessageQueue();
                return _instance;
            }
        }
        #endregion

        #region Private/Internal Members
        private QRecord _qRecord;
        #endregion
    }
}
