using System;

namespace SWModules
{
    /// <summary>
    /// A value type, so copies share only the byteArray reference and not the other fields.
    /// </summary>
    public struct QRecord
    {
        public ProcessMessage processMessage;
        public QRecordType type;	//This is the type of message.  Not used by qq..only used by processor's ProcessMessage
        public Int32 errorCode;	    //This is the type of message data.  Not used by qq..only used by processor's ProcessMessage
        public DateTime timeStamp; //THe date/time the message was enqueued.  Not used by qq.
        public CPFStates state;     // The state when the QRecord was created
        public Byte[] byteArray;    // this is a width parameter to keep track of the num of bytes to record for the qRecord
        /// <summary>
        /// Refreshes the timestamp and state when a record is reused.
        /// </summary>
        public void Update() { timeStamp = DateTime.Now; state = SV.CurrentState; }
        public QRecord(int width, ProcessMessage pmsg)
        {
            byteArray = new Byte[width];	// The data of the message.
            processMessage = pmsg;
            errorCode = 0;
            timeStamp = DateTime.Now;
            state = SV.CurrentState;
            type = QRecordType.Unknown;

        }
        /// <summary>
        /// A record of MessageQueue.width bytes fits a queue slot.
        /// </summary>
        public QRecord(ProcessMessage pmsg) : this(MessageQueue.width,pmsg) { }
    }
}
