// Stand-in for the board's SerialPort being a Stream: .NET's SerialPort has no WriteByte of its own.
namespace System.IO.Ports
{
    public static class SerialPortExtensions
    {
        public static void WriteByte(this SerialPort sp, byte value) { sp.BaseStream.WriteByte(value); }
    }
}
