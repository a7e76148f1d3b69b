/*
 * Writes instrument samples into a .sci file and collects one data stream into a text buffer.
 * openSciFile must run before any logging, and closeSciFile after it. logSciSample writes a
 * timestamp before the first sample of a cycle, then writes each CTD, FLBB or optode sample that
 * passes a shape check. Once all three have arrived, it writes the next timestamp and a blank
 * line. logSciCPData writes and collects only the lines between one containing dah and one
 * containing upload complete. trimSBDWTCPData returns the last 1600 characters of what was
 * collected.
 */
using System;
using System.Collections;
using System.IO; 
using System.Text;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT;
using GHI.Processor;
using GHI.Utilities;

namespace SWModules
{
    public static class SciLogger
    {
        #region Fields, Private Members and Variables
        /// <summary>
        /// Receives each .sci file's name as it is closed, in the order of closing.
        /// </summary>
        static Queue FileQ = new Queue();
        // for file manipulation
        private const char token = '\t';
        private static FileStream sciFile;
        public static Boolean samplingInstruments = false;
        private static DateTime timeNow;
        private static StringBuilder timeStamp = new StringBuilder(256);
        // To hold SBE41 and FlBB data to be logged to SCI file
        private static StringBuilder sbTemp = new StringBuilder(2000);
        private static readonly byte[] CRLF = new byte[] { 0x0D, 0x0A };
        private static readonly byte[] flbbID = System.Text.Encoding.UTF8.GetBytes("99/99/99");
        // for parsing
        public static Boolean gotCTD = false;
        public static Boolean gotFLBB = false;
        public static Boolean gotOptode = false;
        public static Boolean firstSample = true;

        private static Boolean gotDAH = false;
        private static readonly byte[] dahByteArray = System.Text.Encoding.UTF8.GetBytes("dah");
        private static readonly byte[] uploadCompleteByteArray = System.Text.Encoding.UTF8.GetBytes("upload complete");

        private static StringBuilder sbdwtCPData = new StringBuilder(4200);

        #endregion

        #region Methods
        // Sci File methods
        public static void openSciFile(StringBuilder fileName)
        {
            // Create empties an existing file, so reopening it starts the file anew rather than
            // appending.
            sciFile = new FileStream(fileName.ToString() + ".sci", FileMode.Create, FileAccess.Write);
        }

        public static void closeSciFile()
        {
            FileQ.Enqueue(sciFile.Name);
            sciFile.Close();
        }

        public static void logSciSample(QRecordType recordType, byte[] instrumentBytes)
        {
            /// logSciSample - parses and logs instrument data sample and writes as a collective output into a log file
            /// should open/close the .sci file outside of this method

            if (firstSample == true)
            {
                logSciTimestamp();
                firstSample = false;
            }

            switch (recordType)
            {
                case QRecordType.SBE41:
                    // A sample is accepted if it has at least two commas or is exactly 14 bytes
                    // long. The write runs through the first zero byte, inclusive; with no zero
                    // byte, IndexOf gives -1 and nothing is written.
                    if (numberOfCharsInByteArray(2, ',', instrumentBytes) || instrumentBytes.Length == 14)
                    {
                        sciFile.Write(instrumentBytes, 0, Array.IndexOf(instrumentBytes, (byte)0) + 1);
                        // for parsing into the dwt file
                        sbTemp.Clear();
                        sbTemp.Append(System.Text.Encoding.UTF8.GetChars(instrumentBytes));

                        gotCTD = true;
                    }
                    break;
                case QRecordType.FLBB:
                    if (Array.IndexOf(instrumentBytes, (byte)0x2F) >= 0)
                    {
                        // Needs a '/' byte. The first 18 bytes are skipped and the write ends
                        // before the first zero byte. That zero byte must be at index 18 or later,
                        // or the count goes negative and Write throws.
                        sciFile.Write(instrumentBytes, 18, Array.IndexOf(instrumentBytes, (byte)0) - 18);
                        // Add CRLF
                        sciFile.Write(CRLF, 0, CRLF.Length);
                        // for parsing into the dwt file
                        sbTemp.Clear();
                        sbTemp.Append(System.Text.Encoding.UTF8.GetChars(instrumentBytes));
                        gotFLBB = true;
                    }
                    break;
                case QRecordType.Optode:
                    // The comma must come after index 0. Bytes up to the first zero byte are
                    // written, followed by CR LF.
                    if (Array.IndexOf(instrumentBytes, (byte)0x2C) > 0)
                    {
                        sciFile.Write(instrumentBytes, 0, Array.IndexOf(instrumentBytes, (byte)0));
                        // Add CRLF
                        sciFile.Write(CRLF, 0, CRLF.Length);
                        // for parsing into the dwt file
                        sbTemp.Clear();
                        sbTemp.Append(System.Text.Encoding.UTF8.GetChars(instrumentBytes));

                        gotOptode = true;
                    }
                    break;
            } //switch

            // Look to see if we've gotten all 3
            if (gotCTD == true && gotFLBB == true && gotOptode == true)
            {
                // A repeated sample of one type within a cycle is written again but counts only
                // once. firstSample stays false because the timestamp written below already opens
                // the next cycle.
                samplingInstruments = false;
                gotCTD = false;
                gotFLBB = false;
                gotOptode = false;
                firstSample = false;
                // Add Timestamp for next sample collection
                logSciTimestamp();
                // Add blank line separator
                sciFile.Write(CRLF, 0, CRLF.Length);
            }
        }

        public static void logSciCPData(byte[] instrumentBytes)
        {
            // A line containing dah starts collection and a line containing upload complete stops
            // it; neither line is itself written or collected.
            if (Arrays.Contains(instrumentBytes, dahByteArray) >= 0)
            {
                gotDAH = true;
            }
            else if(gotDAH)
            {
                if (Arrays.Contains(instrumentBytes, uploadCompleteByteArray) >= 0)
                {
                    gotDAH = false;
                }
                else
                {
                    // The write runs through the first zero byte, inclusive. The collected copy
                    // drops that zero and the two bytes before it: for a record 12.3, CR, LF, 0,
                    // the zero is at index 6, so four bytes are decoded and "12.3," is appended.
                    sciFile.Write(instrumentBytes, 0, Array.IndexOf(instrumentBytes, (byte)0) + 1);
                    // for parsing into the dwt file
                    sbdwtCPData.Append(System.Text.Encoding.UTF8.GetChars(instrumentBytes,0,Array.IndexOf(instrumentBytes, (byte)0) - 2));
                    sbdwtCPData.Append(',');
                }
            }
        }

        public static StringBuilder trimSBDWTCPData()
        {
            // Keeps the newest 1600 characters, so at length 2000 the first 400 are removed. The
            // result is built in the shared sbTemp, so it holds only until the next sample or
            // call.
            if (sbdwtCPData.Length > 1600)
                sbdwtCPData.Remove(0,sbdwtCPData.Length - 1600);
            sbTemp.Clear();
            sbTemp.Append(",..,");
            sbTemp.Append(sbdwtCPData);
            return sbTemp;
            
        }

        public static void clearSBDWTCPData()
        {
            sbdwtCPData.Clear();
        }

        private static void logSciTimestamp()
        {
            // Add Timestamp for sample collection
            timeNow = RealTimeClock.GetDateTime();
            timeStamp.Clear();
            timeStamp.Append(timeNow.ToString("dd-MMM-yyyy"));
            timeStamp.Append('\t');
            timeStamp.Append(timeNow.ToString("HH:mm:ss"));
            timeStamp.Append("\r\n");

            // The timestamp text is ASCII, so its character count equals the number of bytes
            // written.
            sciFile.Write(System.Text.Encoding.UTF8.GetBytes(timeStamp.ToString()), 0, timeStamp.Length);
        }

        /// <summary>
        /// Returns true when at least n copies of testChar occur, with each search starting just
        /// past the previous hit; n of 0 returns true. For n = 2 and the bytes 1,2,3, the hits are
        /// at indexes 1 and 3.
        /// </summary>
        private static Boolean numberOfCharsInByteArray(int n, char testChar, byte[] byteArray)
        {
            int charCount = 0;
            int index = -1;
            for (int i = 0; i < n; i++)
            {
                index = Array.IndexOf(byteArray, (byte)testChar, index + 1);
                if (index < 0)
                {
                    break;
                }
                else
                {
                    charCount += 1;
                }
            }
            if (charCount < n)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Call this at the start of each cycle, so the next logSciSample writes a fresh timestamp
        /// and all three instruments are awaited again.
        /// </summary>
        public static void startNewSampleCycle()
        {
            gotCTD = false;
            gotFLBB = false;
            gotOptode = false;
            firstSample = true;
        }
        #endregion
    }
}
