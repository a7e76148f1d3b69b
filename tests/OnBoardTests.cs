// Tests of the on-board modules (no serial line). They share static state (SV, MessageQueue.Instance,
// SciLogger, ErrorHandler's counters), so they stand in one class, which xunit runs one at a time.
using System;
using System.IO;
using System.Text;
using System.Threading;
using SWModules;
using Xunit;

public class OnBoardTests
{
    /// <summary>
    /// Empties the shared singleton queue by dequeuing until Count reaches zero. Records left
    /// behind by an earlier test would otherwise change the counts and order that the later asserts
    /// expect.
    /// </summary>
    static void DrainQueue()
    {
        while (MessageQueue.Instance.Count > 0) MessageQueue.Instance.Dequeue();
    }

    static string Text(QRecord record)
    {
        // Trailing NUL characters are stripped, so a byte array padded with zeros compares equal
        // to the bare message text.
        return Encoding.UTF8.GetString(record.byteArray).TrimEnd('\0');
    }

    static byte[] Line(string text)
    {
        // One byte more than the text leaves a zero terminator at the end. For the ASCII text
        // these tests pass, "dah\r\n" (5 chars) gives 6 bytes, the last being 0.
        byte[] bytes = new byte[text.Length + 1];
        Encoding.UTF8.GetBytes(text).CopyTo(bytes, 0);
        return bytes;
    }

    [Fact]
    public void LogErrorCountsQueuesAndGoesCriticalOnce()
    {
        DrainQueue();
        // The flag is static and another test may already have set it. Clearing it first means the
        // assert below passes only if this handler fires.
        SV.ForceRecoveryMode = false;
        ErrorHandler handler = new ErrorHandler(3, new TimeSpan(1, 0, 0, 0), new StringBuilder("CTD"), ErrorHandler.ErrorType.critical);
        handler.criticalErrorHandler += ErrorHandler.setRecoveryMode;
        // Four calls against a limit of 3. The asserts expect only the first three to queue
        // records, numbered 1 to 3, with error code 101, and setRecoveryMode, subscribed above, to
        // have set SV.ForceRecoveryMode.
        for (int i = 0; i < 4; i++) handler.logError();

        Assert.True(SV.ForceRecoveryMode);
        Assert.Equal(3, MessageQueue.Instance.Count);
        for (int n = 1; n <= 3; n++)
        {
            QRecord record = MessageQueue.Instance.Dequeue();
            Assert.Equal("ERROR: CTD count = " + n + " of 3", Text(record));
            Assert.Equal(101, record.errorCode);
        }
    }

    [Fact]
    public void LogErrorRestartsTheCountOnceTheWindowRunsOut()
    {
        DrainQueue();
        ErrorHandler handler = new ErrorHandler(5, new TimeSpan(0, 0, 1), new StringBuilder("FLBB"), ErrorHandler.ErrorType.warning);
        handler.logError();
        handler.logError();
        // 1.1 s is just past the one-second window given to the constructor. The third call is
        // expected to count from 1 again, and with a limit of 5 the count never makes the handler
        // critical.
        Thread.Sleep(1100);
        handler.logError();

        Assert.Equal("ERROR: FLBB count = 1 of 5", Text(MessageQueue.Instance.Dequeue()));
        Assert.Equal("ERROR: FLBB count = 2 of 5", Text(MessageQueue.Instance.Dequeue()));
        Assert.Equal("ERROR: FLBB count = 1 of 5", Text(MessageQueue.Instance.Dequeue()));
        Assert.False(handler.goneCritical);
    }

    [Fact]
    public void ParsePOnlyErrorsReportPastTenInTheWindow()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        // Console output is captured because the limit report is expected to appear there. It is
        // restored in finally, so a failing assert does not leave later tests writing into this
        // StringWriter.
        Console.SetOut(output);
        try
        {
            for (int i = 0; i < 10; i++) ErrorHandler.incrParsePOnlyErrors();
            Assert.DoesNotContain("parsePOnly Errors exceeds limit", output.ToString());
            // Ten calls produce no report; the eleventh is the first one expected to print it.
            ErrorHandler.incrParsePOnlyErrors();
            Assert.Contains("parsePOnly Errors exceeds limit", output.ToString());
        }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void ProcessQHandsOnAtMostSixteenRecordsACall()
    {
        DrainQueue();
        int handled = 0;
        // A single QRecord instance is enqueued 20 times. The delegate checks that the type, error
        // code and first byte, all set after construction, reach the handler.
        QRecord record = new QRecord(8, delegate (QRecord q)
        {
            Assert.Equal(QRecordType.Optode, q.type);
            Assert.Equal(7, q.errorCode);
            Assert.Equal((byte)'O', q.byteArray[0]);
            handled++;
        });
        record.type = QRecordType.Optode;
        record.errorCode = 7;
        record.byteArray[0] = (byte)'O';
        for (int i = 0; i < 20; i++) MessageQueue.Instance.Enqueue(record);

        // 20 records split as 16 on the first call plus 4 on the second. The test then expects
        // Dequeue on the emptied queue to throw.
        MessageQueue.Instance.processQ();
        Assert.Equal(16, handled);
        Assert.Equal(4, MessageQueue.Instance.Count);
        MessageQueue.Instance.processQ();
        Assert.Equal(20, handled);
        Assert.Throws<InvalidOperationException>(() => MessageQueue.Instance.Dequeue());
    }

    [Fact]
    public void SciFileHoldsOneSampleCycleBetweenTimestamps()
    {
        // A GUID keeps each run's file apart from the others. openSciFile takes the name without
        // an extension, and the file read back is name + ".sci".
        string name = Path.Combine(Path.GetTempPath(), "sci-" + Guid.NewGuid().ToString("N"));
        SciLogger.startNewSampleCycle();
        SciLogger.openSciFile(new StringBuilder(name));
        // One comma and not 14 bytes long: refused.
        SciLogger.logSciSample(QRecordType.SBE41, Line("12.5,3\r\n"));
        SciLogger.logSciSample(QRecordType.SBE41, Line("12.5,3.2,35.1\r\n"));
        SciLogger.logSciSample(QRecordType.FLBB, Line("99/99/99\t99:99:99\t695\t123\t700\t456"));
        SciLogger.logSciSample(QRecordType.Optode, Line("4330\t1234\t250.1,98.2"));
        SciLogger.closeSciFile();

        string text = File.ReadAllText(name + ".sci");
        File.Delete(name + ".sci");
        string stamp = @"\d{2}-\w{3}-\d{4}\t\d{2}:\d{2}:\d{2}\r\n";
        // The expected text is: a timestamp line; the SBE41 line with its zero byte; the FLBB line
        // without its first two tab fields but with "\r\n" added; the Optode line with "\r\n"
        // added; a closing timestamp; and an extra "\r\n".
        Assert.Matches("^" + stamp + "12\\.5,3\\.2,35\\.1\r\n\0" + "695\t123\t700\t456\r\n"
            + "4330\t1234\t250\\.1,98\\.2\r\n" + stamp + "\r\n$", text);
    }

    [Fact]
    public void CPDataIsLoggedBetweenDahAndUploadComplete()
    {
        string name = Path.Combine(Path.GetTempPath(), "cp-" + Guid.NewGuid().ToString("N"));
        // The CP buffer is static, so it is cleared before anything is logged.
        SciLogger.clearSBDWTCPData();
        SciLogger.openSciFile(new StringBuilder(name));
        SciLogger.logSciCPData(Line("before\r\n"));
        SciLogger.logSciCPData(Line("dah\r\n"));
        SciLogger.logSciCPData(Line("10.1,2.2\r\n"));
        SciLogger.logSciCPData(Line("upload complete\r\n"));
        SciLogger.logSciCPData(Line("after\r\n"));
        // Only the line between "dah" and "upload complete" is kept. Each kept line adds its text
        // and a comma after the ",.." prefix that an empty buffer already shows.
        Assert.Equal(",..,10.1,2.2,", SciLogger.trimSBDWTCPData().ToString());

        SciLogger.logSciCPData(Line("dah\r\n"));
        for (int i = 0; i < 200; i++) SciLogger.logSciCPData(Line(i.ToString("D8") + "\r\n"));
        SciLogger.closeSciFile();
        string trimmed = SciLogger.trimSBDWTCPData().ToString();
        // 200 eight-digit lines after a new "dah". The trimmed text is expected to be capped at
        // 1604 characters while still ending with the newest line, so trimming keeps the tail.
        Assert.Equal(1604, trimmed.Length);
        Assert.EndsWith(",00000199,", trimmed);
        SciLogger.clearSBDWTCPData();
        Assert.Equal(",..,", SciLogger.trimSBDWTCPData().ToString());

        string file = File.ReadAllText(name + ".sci");
        File.Delete(name + ".sci");
        // The file holds the raw data lines with their zero bytes, starting at the first kept
        // line. "00000000" follows straight on, so the second "dah" is not written.
        Assert.StartsWith("10.1,2.2\r\n\0" + "00000000\r\n\0", file);
    }

    [Fact]
    public void SafeEncodingReplacesBytesAboveAscii()
    {
        byte[] bytes = { (byte)'p', 0xC3, 0xA9, (byte)'!' };
        // Each byte above 0x7F is expected to become '\r', and the source array itself is changed
        // in place.
        Assert.Equal("p\r\r!", new string(SafeEncoding.GetChars(bytes)));
        Assert.Equal(0x0D, bytes[1]);
        // The offset/count overload reads only from index 1 for two bytes, so 'x' is left out.
        Assert.Equal("\r!", new string(SafeEncoding.GetChars(new byte[] { (byte)'x', 0xFF, (byte)'!' }, 1, 2)));
    }

    [Fact]
    public void GetFieldAndCompareArray()
    {
        byte[] line = Encoding.UTF8.GetBytes("12.5,3.2,35.1\r\n");
        byte[] field = new byte[8];
        Assert.Equal(4, Utils.getField(line, (byte)',', 0, ref field));
        Assert.Equal("12.5", Encoding.UTF8.GetString(field, 0, 4));
        // A field ends at the separator or at the '\r', so "35.1\r\n" gives length 4.
        Assert.Equal(4, Utils.getField(line, (byte)',', 2, ref field));
        Assert.Equal("35.1", Encoding.UTF8.GetString(field, 0, 4));
        // Asking for index 3 of a three-field line returns 0.
        Assert.Equal(0, Utils.getField(line, (byte)',', 3, ref field));
        // The last field, which ends at the array's end, still gives its length (3).
        Assert.Equal(3, Utils.getField(Encoding.UTF8.GetBytes("12.5,3.2"), (byte)',', 1, ref field));
        byte[] shortField = new byte[2];
        // A two-byte buffer caps the length at 2.
        Assert.Equal(2, Utils.getField(line, (byte)',', 1, ref shortField));

        Assert.True(Utils.CompareArray(line, 5, Encoding.UTF8.GetBytes("x3.2"), 1, 3));
        Assert.False(Utils.CompareArray(line, 0, Encoding.UTF8.GetBytes("12.6"), 0, 4));
        // Offset 14 plus 4 bytes runs past the 15-byte line. The expected result is false, not an
        // exception.
        Assert.False(Utils.CompareArray(line, 14, line, 0, 4));
    }

    [Fact]
    public void SecondsSinceEpochIsUnixTime()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Allowing up to now + 2 covers the clock ticking between the two reads.
        Assert.InRange((long)Utils.SecondsSinceEpoch, now, now + 2);
    }
}
