/*
 * A fixed-size ring buffer of QRecord values, filled by producers and drained by a subclass in
 * processQ. Enqueue copies a record into the slot at head, and Dequeue returns the slot at tail.
 * Both are synchronized on the queue object. count tells a full queue from an empty one, because
 * head equals tail in both cases.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;


namespace SWModules
{
    public abstract class FIFOQueue
    {
        #region Variable Declarations
        private int qDepth;
        public int qWidth;
        private int head = 0;
        private int tail = 0;
        protected int count = 0;
        protected QRecord qEntry;
        private QRecord[] queue;
        private QRecord returnQEntry;
        #endregion

        #region Constructor
        public FIFOQueue(int depth, int width)
        {
            qDepth = depth;
            qWidth = width;
            queue = new QRecord[qDepth];
            // Slots are structs, so this sets each slot's own buffer in place, and those buffers
            // are reused for the queue's whole life.
            for (int i = 0; i < qDepth; i++)
                queue[i].byteArray = new Byte[qWidth];
            head = 0;
            tail = 0;
            count = 0;
        }
        #endregion

        #region Publics
        public int Count
        {
            get { return this.count; }
        }

        public abstract void processQ();

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Enqueue(QRecord entry)
        {
            // When all qDepth slots are full, the entry is dropped without an error.
            // entry.byteArray must be no longer than qWidth, or the copy throws.
            if (count < qDepth)
            {
                queue[head].processMessage = entry.processMessage;
                queue[head].type = entry.type;
                queue[head].errorCode = entry.errorCode;
                queue[head].timeStamp = entry.timeStamp;
                queue[head].state = entry.state;
                Array.Copy(entry.byteArray, queue[head].byteArray, entry.byteArray.Length);
                // Increment Q head
                head = (head + 1) % qDepth;
                // Increment q count
                count++;
            }

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public QRecord Dequeue()
        {
            if (count == 0)
            {
                throw new InvalidOperationException("Trying to dequeue from empty queue");
            }

            // The returned struct shares byteArray with the slot, so its bytes stay valid only
            // until a later Enqueue wraps round to that slot.
            returnQEntry = queue[tail];
            tail = (tail + 1) % qDepth;
            count--;
            return returnQEntry;
        }
        #endregion

    }
}
