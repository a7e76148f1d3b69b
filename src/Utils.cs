/*
 * Byte-array helpers for parsing instrument records, plus the current UTC time as whole seconds
 * since 1970-01-01.
 */
using System;
using Microsoft.SPOT;

namespace SWModules
{
    public class Utils
    {
        #region Methods
        /// <summary>
        /// Copies field desiredField (counting from 0) of inBytes, split on token, into returnField
        /// and returns its length. Copying stops at token, CR, LF, the end of inBytes or a full
        /// returnField. For a,bc,d with token ',' and field 1, the second comma ends the copy and 2
        /// is returned. With too few tokens, returnField stays all zero and 0 is returned.
        /// </summary>
        public static Int32 getField(byte[] inBytes, byte token, int desiredField, ref byte[] returnField)
        {
            int inBytesIndx = 0;
            int tokenCount = 0;
            bool BeginCopy;
            if (desiredField == 0)
                BeginCopy = true;
            else
                BeginCopy = false;

            Array.Clear(returnField, 0, returnField.Length);
            for (int i = 0; i < inBytes.Length; i++)
            {
                if (inBytes[i] == token && !BeginCopy)
                    tokenCount++;
                else if (tokenCount == desiredField)
                {
                    BeginCopy = true;

                    if (inBytes[i] == token || inBytes[i] == 0x0A || inBytes[i] == 0x0D)
                        return inBytesIndx;

                    returnField[inBytesIndx++] = inBytes[i];
                    if (inBytesIndx >= returnField.Length) return inBytesIndx;
                }
            }
            return inBytesIndx;
        }
        public static Boolean CompareArray(byte[] aBytes, int aOffset, byte[] bBytes, int bOffset, int count)
        {
            // A range that runs past either array returns false, and a count of 0 returns true.
            if ((aBytes.Length < (aOffset + count))
             || (bBytes.Length < (bOffset + count))) return false;
            for (int i = 0; i < count; ++i)
            {
                if (aBytes[i + aOffset] != bBytes[bOffset + i]) return false;
            }
            return true;
        }
        #endregion
        #region Time Manipulation
        public static UInt32 SecondsSinceEpoch
        {
            get
            {
                TimeSpan timeFromEpoch = DateTime.UtcNow - new DateTime(1970, 01, 01);
                // The span's parts are added up, so fractional seconds are dropped.
                return (uint)timeFromEpoch.Seconds + (uint)timeFromEpoch.Minutes * 60
                    + (uint)timeFromEpoch.Hours * 3600 + (uint)timeFromEpoch.Days * 86400;
            }
        }
        #endregion
    }
}
