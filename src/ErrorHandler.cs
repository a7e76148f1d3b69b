/*
 * Counts repeated errors for one component within a time window, and raises an alarm once a limit
 * is reached. Each logError call updates the count and queues a text record on the shared
 * MessageQueue. When the count reaches maxErrors it raises criticalErrorHandler once, and later
 * calls do nothing. setRecoveryMode is a ready-made subscriber that sets SV.ForceRecoveryMode. The
 * static part keeps process-wide counters for three error sources, each reset after a long enough
 * gap, and isPressureStuck flags a pressure reading that repeats unchanged for longer than a set
 * period.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT;

namespace SWModules
{
    public class ErrorHandler
    {
        /// <summary>
        /// Every instance shares this builder, and logError clears and refills it on each call, so
        /// its text only holds until the next call.
        /// </summary>
        public static StringBuilder sbTemp = new StringBuilder(128);
        private CriticalErrorHandler _criticalErrorHandler;
        private int errorCount = 0;
        private int maxErrors = 1;
        private TimeSpan timeLimit = new TimeSpan(0, 0, 0);
        private StringBuilder label = new StringBuilder(64);
        public ErrorType errorType;
        /// <summary>
        /// Set to true when the limit is reached, and nothing here clears it, so every later
        /// logError call does nothing.
        /// </summary>
        public Boolean goneCritical = false;

        private MessageQueue _messageQueue;
        private QRecord _msgQEntry;
        private DateTime startTime;

        /// <summary>
        /// Subscribing and unsubscribing are each synchronized on the handler instance.
        /// </summary>
        public event CriticalErrorHandler criticalErrorHandler
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this._criticalErrorHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this._criticalErrorHandler -= value; }
        }

        public ErrorHandler(int maxErrors, TimeSpan timeLimit, StringBuilder label, ErrorType errorType)
        {
            this.maxErrors = maxErrors;
            this.timeLimit = timeLimit;
            // The constructor copies the caller's label text, so later edits to that builder don't
            // change this handler's messages.
            this.label.Clear();
            this.label.Append(label);
            this.errorType = errorType;
            //Initialize message queue members
            _messageQueue = MessageQueue.Instance;
            // One record is reused for every error. Enqueue copies its fields and bytes into a
            // queue slot, so refilling it later doesn't touch records already queued. Its callback
            // is processMessage.
            _msgQEntry = new QRecord(MessageQueue.width, processMessage);
        }

        public void logError()
        {
            if (!goneCritical)
            {
                Debug.Print(label.ToString() + ": Processing error");
                if (errorCount == 0)
                {
                    startTime = DateTime.Now;
                    errorCount = 1;
                }
                else
                {
                    // The window is measured from the first error counted in it, not from the
                    // latest one. With maxErrors 3 and a one-minute limit, errors at 0 s, 20 s and
                    // 40 s reach 3 and go critical, while errors at 0 s and 70 s leave the count
                    // at 1. With a zero limit this branch is taken after every first error, so the
                    // count never passes 1.
                    if (DateTime.Now - startTime >= timeLimit)
                    {
                        errorCount = 1;
                        startTime = DateTime.Now;
                        Debug.Print(label.ToString() + " Cleared error counter due to time limit expired");
                    }
                    else errorCount++;
                }

                Debug.Print(label.ToString() + ": Error count = " + errorCount.ToString());

                //Build Message to log to qq
                _msgQEntry.timeStamp = DateTime.Now;
                sbTemp.Clear();
                sbTemp.Append("ERROR: ");
                sbTemp.Append(label);
                sbTemp.Append(" count = ");
                sbTemp.Append(errorCount.ToString());
                sbTemp.Append(" of ");
                sbTemp.Append(maxErrors.ToString());
                // Zeroing first leaves the bytes after the text at 0, so a shorter message doesn't
                // carry the tail of an earlier, longer one.
                Array.Clear(_msgQEntry.byteArray, 0, _msgQEntry.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), _msgQEntry.byteArray, sbTemp.Length);
                _msgQEntry.errorCode = 101; //Will use this to indicate we enqueued an error.  Handler should set to zero
                //Enqueue message to qq
                _messageQueue.Enqueue(_msgQEntry);

                // The record is queued before this check, so the error that reaches the limit is
                // logged too. The event is invoked directly, so at least one handler must be
                // subscribed by then. goneCritical is still false while the handlers run.
                if (errorCount >= maxErrors)
                {
                    _criticalErrorHandler(this, errorType);
                    goneCritical = true;
                }
            }
        }

        /// <summary>
        /// The constructor passes this method as the record's callback, so MessageQueue.processQ
        /// calls it for each dequeued error record.
        /// </summary>
        public void processMessage(QRecord qRecord)
        {
            //Msg is already qd to qq ... do nothing here
        }

        /// <summary>
        /// This matches the CriticalErrorHandler signature, so it can be attached to any instance's
        /// criticalErrorHandler event. The sender and error type are ignored.
        /// </summary>
        public static void setRecoveryMode(object o, ErrorType e)
        {
            /// setRecoveryMode is a function for above CriticalErrorHandler callback.
            /// tells CPF to go to RECOVERY state instead of transiting.
            SV.ForceRecoveryMode = true;
            return;
        }

        public static void incrParsePOnlyErrors()
        {
            /// keeps track of number of errors coming in parsePOnly.  
            parsePOnlyTimeNow = Utility.GetMachineTime();
            if (parsePOnlyErrors == 0)
            {
                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
                parsePOnlyErrors = 1;
            }
            else
            {
                // Unlike logError, the timeout is measured from the previous error, because
                // lastParsePOnlyErrorTime moves on every call. Errors five minutes apart keep
                // counting up, while a gap of ten minutes or more starts the count again at 1.
                // Times are spans of machine time.
                if ((parsePOnlyTimeNow - lastParsePOnlyErrorTime) < parsePOnlyErrorTimeout)
                {
                    parsePOnlyErrors++;
                    if (parsePOnlyErrors > parsePOnlyErrorsLimit) Debug.Print("parsePOnly Errors exceeds limit");
                }
                else
                {
                    parsePOnlyErrors = 1;
                }
                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
            }
        }

        /// <summary>
        /// Counts the same way as incrParsePOnlyErrors, with its own counter and a ten-minute gap.
        /// </summary>
        public static void incrOptodeEHErrors()
        {
            /// keeps track of errors in the optode error handler process method.
            optodeEHTimeNow = Utility.GetMachineTime();
            if (optodeEHErrors == 0)
            {
                lastOptodeEHErrorTime = optodeEHTimeNow;
                optodeEHErrors = 1;
            }
            else
            {
                if ((optodeEHTimeNow - lastOptodeEHErrorTime) < optodeEHErrorTimeout)
                {
                    optodeEHErrors++;
                    if (optodeEHErrors > optodeEHErrorsLimit) { }
                }
                else
                {
                    optodeEHErrors = 1;
                }
                lastOptodeEHErrorTime = optodeEHTimeNow;
            }
        }
        /// <summary>
        /// Counts the same way as incrParsePOnlyErrors, with its own counter and gap.
        /// </summary>
        public static void incrEnqueueErrors()
        {
            /// keeps track of errors in the enqueue errors .  
            enqueueTimeNow = Utility.GetMachineTime();
            if (enqueueErrors == 0)
            {
                lastEnqueueErrorTime = enqueueTimeNow;
                enqueueErrors = 1;
            }
            else
            {
                if ((enqueueTimeNow - lastEnqueueErrorTime) < enqueueErrorTimeout)
                {
                    enqueueErrors++;
                    if (enqueueErrors > enqueueErrorsLimit) { }
                }
                else
                {
                    enqueueErrors = 1;
                }
                lastEnqueueErrorTime = enqueueTimeNow;
            }
        }

        public static bool isPressureStuck(Double inPressure)
        {
            // NaN never equals itself, so without this a run of NaN readings could never match
            // lastPressure. Mapped to 0, they count as a stuck reading of 0.
            if (Double.IsNaN(inPressure)) inPressure = 0;

            stuckPressureTimeNow = Utility.GetMachineTime();
            // A count of -1 means no reference reading is held, so this call stores one and opens
            // the period. Any change sets the count back to -1, so the next call starts a new
            // reference and a new period.
            if (stuckPressureErrors == -1)
            {
                lastPressure = inPressure;
                stuckPressureErrors++;
                stuckPressureStartTime = stuckPressureTimeNow;
                
            }
            else
            {
                if (inPressure == lastPressure)
                {
                    stuckPressureErrors++;
                }
                else
                    stuckPressureErrors = -1;
            }

            // Both conditions must hold: more than two minutes since the reference and more than
            // 20 repeats. With readings every 5 s, 20 repeats come before two minutes, so true
            // comes just after the period ends. With readings every 10 s, true comes at the 21st
            // repeat, near 210 s. A true result resets the count, so the next call starts over.
            if ((stuckPressureTimeNow - stuckPressureStartTime) > stuckPressureErrorPeriod)
            {
                if (stuckPressureErrors > stuckPressureErrorsLimit)
                {
                    stuckPressureErrors = -1;
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// These counters are static, so the whole process shares them rather than each instance
        /// having its own.
        /// </summary>
        private static int parsePOnlyErrors = 0;
        private static int parsePOnlyErrorsLimit = 10;
        private static TimeSpan parsePOnlyErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastParsePOnlyErrorTime = new TimeSpan();
        private static TimeSpan parsePOnlyTimeNow = new TimeSpan();

        private static int optodeEHErrors = 0;
        private static int optodeEHErrorsLimit = 10;
        private static TimeSpan optodeEHErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastOptodeEHErrorTime = new TimeSpan();
        private static TimeSpan optodeEHTimeNow = new TimeSpan();

        private static int enqueueErrors = 0;
        private static int enqueueErrorsLimit = 10;
        private static TimeSpan enqueueErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastEnqueueErrorTime = new TimeSpan();
        private static TimeSpan enqueueTimeNow = new TimeSpan();

        /// <summary>
        /// A value of -1 means no reference reading is held; from 0 up it counts repeats of
        /// lastPressure since stuckPressureStartTime.
        /// </summary>
        private static int stuckPressureErrors = -1;
        private static int stuckPressureErrorsLimit = 20;
        private static Double lastPressure = Double.NaN;
        private static TimeSpan stuckPressureErrorPeriod = new TimeSpan(0, 2, 0);
        private static TimeSpan stuckPressureStartTime = new TimeSpan();
        private static TimeSpan stuckPressureTimeNow = new TimeSpan();

        public delegate void CriticalErrorHandler(Object sender, ErrorType e);
        public enum ErrorType { warning, nonCritical, critical };
    }
}
