// The library's example: logs one science sample cycle to a .sci file, then logs into the shore
// host over the serial port, uploads the file by ZMODEM, broadcasts a line and logs out.
// Usage: Example PORT USER PASSWORD
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using SWModules;

static byte[] Line(string text) { return Encoding.UTF8.GetBytes(text + "\0"); }

string sciName = Path.Combine(Path.GetTempPath(), "profile1");
SciLogger.startNewSampleCycle();
SciLogger.openSciFile(new StringBuilder(sciName));
SciLogger.logSciSample(QRecordType.SBE41, Line("12.5012,3.2101,35.1044\r\n"));
SciLogger.logSciSample(QRecordType.FLBB, Line("99/99/99\t99:99:99\t695\t123\t700\t456\t460\t789\t545"));
SciLogger.logSciSample(QRecordType.Optode, Line("4330\t1234\t250.1,98.2,12.4"));
SciLogger.closeSciFile();

SerialPort port = new SerialPort(args[0]);
port.Open();
PosixSession session = new PosixSession(port) { Username = args[1], Password = args[2] };
Console.WriteLine("Login: " + session.Login());
Console.WriteLine("ZModemSendTransaction: " + session.ZModemSendTransaction(sciName + ".sci"));
Console.WriteLine("Broadcast: " + session.Broadcast("profile 1 uploaded"));
Console.WriteLine("Logout: " + session.Logout());
port.Close();
