// Stand-in for the board's ZMODEM library: the protocol itself is handed on to Debian's lrzsz
// (sz and rz), whose standard input and output are joined to the serial port.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;

namespace Zmodem
{
    public static class Zmodem
    {
        public const byte CAN = 0x18;

        /// <summary>
        /// The next byte (0-255), or -1 when none came within that many tenths of a second.
        /// </summary>
        public static int readline(SerialPort sp, int tenths)
        {
            sp.ReadTimeout = tenths * 100;
            try { return sp.ReadByte(); }
            catch (TimeoutException) { return -1; }
        }
    }

    /// <summary>
    /// Runs one lrzsz program and moves bytes between it and the port on each doTasks().
    /// </summary>
    public abstract class ZmodemTransfer
    {
        public string filePrefix;
        private readonly SerialPort sp;
        private readonly string program;
        private readonly string[] arguments;
        private Process process;
        private Task<int> pendingRead;
        private readonly byte[] fromProcess = new byte[4096];
        private readonly byte[] fromPort = new byte[4096];

        protected ZmodemTransfer(SerialPort sp, string program, params string[] arguments)
        {
            this.sp = sp;
            this.program = program;
            this.arguments = arguments;
        }

        /// <summary>
        /// Passes on what waits in either direction; false once the program has ended and all its
        /// output is on the port.
        /// </summary>
        public bool doTasks()
        {
            if (process == null)
            {
                ProcessStartInfo psi = new ProcessStartInfo(program, arguments)
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = filePrefix ?? ""
                };
                process = Process.Start(psi);
                pendingRead = process.StandardOutput.BaseStream.ReadAsync(fromProcess, 0, fromProcess.Length);
            }
            if (pendingRead.Wait(10))
            {
                if (pendingRead.Result == 0)
                {
                    process.WaitForExit();
                    return false;
                }
                sp.Write(fromProcess, 0, pendingRead.Result);
                pendingRead = process.StandardOutput.BaseStream.ReadAsync(fromProcess, 0, fromProcess.Length);
            }
            int waiting = Math.Min(sp.BytesToRead, fromPort.Length);
            if (waiting > 0)
            {
                waiting = sp.Read(fromPort, 0, waiting);
                // The program may close its input before it ends; what comes after that is not its.
                try { process.StandardInput.BaseStream.Write(fromPort, 0, waiting); process.StandardInput.BaseStream.Flush(); }
                catch (IOException) { }
            }
            return true;
        }
    }

    /// <summary>Sends one file: runs "sz path".</summary>
    public class ZmodemSender : ZmodemTransfer
    {
        public ZmodemSender(SerialPort sp, string path) : base(sp, "sz", path) { }
    }

    /// <summary>Receives the files the far end sends: runs "rz" in filePrefix.</summary>
    public class ZmodemReceiver : ZmodemTransfer
    {
        // The board library's flag has no counterpart in rz, which is run as it is.
        public ZmodemReceiver(SerialPort sp, bool flag) : base(sp, "rz") { }
    }
}
