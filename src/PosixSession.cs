/*
 * Drives a remote shell over a serial port. Login answers the login and password prompts.
 * SendCommand, Broadcast and Logout write a line and wait for the command prompt. The ZModem
 * methods start rz or sz on the remote, then hand the port to the Zmodem sender or receiver. All
 * reading goes through Expect and ExpectEither, which read single bytes and search the text
 * received so far; they share one buffer and the MAXERR limit. bLoggedIn records whether the
 * command prompt has been seen. Username and Password must be set before calling Login.
 */
using System;
using System.IO.Ports;
using System.Text;
using SWModules;
using Microsoft.SPOT;
using GHI.Processor;
using Zmodem;

namespace SWModules
{
    public class PosixSession
    {
        #region Constants
        /// <summary>
        /// Failure codes are negative, so they never clash with SUCCESS, which is 0.
        /// </summary>
        public enum ERROR : int
        {
            NOLOGIN   = -1,
            NOCARRIER = -2,
            NOZMODEM  = -3,
            NORESP    = -4,
        }
        protected const int SUCCESS = 0;
        protected const ushort MAXLOGINS = 5;
        protected const ushort MAXCALLS = 2;
        protected const ushort MAXZMODEM = 5;
        protected const ushort MAXBUFF = 1024;
        /// <summary>
        /// This timeout is passed to each single-byte read, and MAXERR counts how many reads may
        /// come back empty before Expect gives up.
        /// </summary>
        protected const ushort READTIMEOUT = 10;
        protected const byte CR = 13;
        protected const byte LF = 10;
        #endregion

        #region Fields
        protected byte[] txbuff;
        #region POSIX Credentials
        protected ushort _callatt;
        protected ushort _loginatt;
        protected ushort _zmodematt;
        protected string _username;
        protected string _password;
        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }
        public string Password
        {
            set { _password = value; }
        }

        private string _loginPrompt;
        public string LoginPrompt
        {
            get { return _loginPrompt; }
            set { _loginPrompt = value; }
        }

        private string _commandPrompt;
        public string CommandPrompt
        {
            get { return _commandPrompt; }
            set { _commandPrompt = value; }
        }
          
      
        private string _passwordPrompt;
        public string PasswordPrompt
        {
            get { return _passwordPrompt; }
            set { _passwordPrompt = value; }
        }

        #endregion
        #region Serial Port
        protected SerialPort sp;
        #endregion
        #region Private Members
        /// <summary>
        /// MAXERR is a field rather than a constant because the ExpectEither overload that takes
        /// maxattempts swaps it for one call.
        /// </summary>
        protected ushort MAXERR = 10;
        protected bool bLoggedIn = false;
        protected bool bSendExtraCRLF = true;
        /// <summary>
        /// Expect and ExpectEither both reuse this receive buffer and clear it on entry, so a match
        /// must appear within MAXBUFF bytes.
        /// </summary>
        protected byte[] buff = new byte[MAXBUFF];
        protected ushort buffl = 0;

        readonly char[] _trimChars = new char[] {(char)CR,(char)LF};
        #endregion
        #endregion
        /// <summary>
        /// The prompts default to login:, Password: and $ followed by a space. Set other values
        /// before logging in if the remote differs.
        /// </summary>
        public PosixSession(SerialPort sPort)
        {
            sp = sPort;
            LoginPrompt = "login:";
            CommandPrompt = "$ ";
            PasswordPrompt = "Password:";
        }

        #region ZModem Handlers
        public int ZModemSendTransaction(String filename)
        {
            // The result is not checked, so the rz line is sent either way.
            WaitForPrompt();
            //Wait for ZReceive
            writeLine("rz -t 50 -B 1024 -w 1024 -r" + (char)CR);
            _zmodematt = 0;
            while (_zmodematt < MAXZMODEM)
            {
                // The rz command is sent once, and each of up to MAXZMODEM tries waits again for
                // the receiver's reply.
                if (Expect("*" + (char)Zmodem.Zmodem.CAN, new ExpectedHandler(delegate { Debug.Print("GOT ZMODEM ZRINIT"); })) < 0)
                {
                    _zmodematt++;
                }
                else
                {
                    break;
                }
            }
            if (_zmodematt >= MAXZMODEM)
                return (int)ERROR.NOZMODEM;

            ZmodemSender txZMClient = new ZmodemSender(sp, filename);
            // doTasks is polled until it returns false, and only then is SUCCESS returned.
            while (txZMClient.doTasks())
            { }
            return SUCCESS;
        }

        public int ZModemReceiveTransaction(String remotefilename, String localdirectory)
        {
            int ret = 0;
            WaitForPrompt();
            _zmodematt = 0;
            while (_zmodematt < MAXZMODEM)
            {

                // Unlike the send path, the sz command is sent again on every try.
                writeLine("sz " + remotefilename + (char)CR + (char)LF);
                if ((ret = Expect("*" + (char)Zmodem.Zmodem.CAN, new ExpectedHandler(delegate { Debug.Print("GOT ZMODEM ZRQINIT"); }))) < 0)
                {
                    _zmodematt++;
                }
                else
                {
                    break;
                }
            }
            // After MAXZMODEM failed tries, this returns Expect's own code (-1 or -2) rather than
            // NOZMODEM.
            if (ret < 0) return ret;

            ZmodemReceiver rxZMClient = new ZmodemReceiver(sp, true);
            rxZMClient.filePrefix = localdirectory;
            while (rxZMClient.doTasks())
            { }
            return SUCCESS;
        }
        #endregion

        /// <summary>
        /// Simply logs out of the current connection. Does not close the call.
        /// </summary>
        public int Logout()
        {
            if (!WaitForPrompt()) return ((int)ERROR.NORESP);
            Debug.Print("Logging Out.");
            writeLine("exit " + (char)CR + (char)LF);
            // Clearing this lets a later Login go through the prompts again instead of returning
            // at once.
            bLoggedIn = false;
            return SUCCESS;
        }

        public int Broadcast(string msg)
        {
            if (!WaitForPrompt()) return ((int)ERROR.NORESP);
            StringBuilder resp = new StringBuilder("broadcast ");
            // CR/LF are trimmed from the ends and turned into spaces inside, so the message cannot
            // end the command line early; the line ending is added here.
            resp.Append(msg.Trim(_trimChars).Replace((char)CR, ' ').Replace((char)LF, ' '));
            resp.Append((char)CR); resp.Append((char)LF);
            Debug.Print("Broadcasting Message: " + resp);
            writeLine(resp.ToString());
            return SUCCESS;
        }

        private bool WaitForPrompt()
        {
            // Each try starts with a CR LF, and five failed tries return false.
            writeCRLF();
            int promptatt = 0;
            while (promptatt < 5)
            {
                if (this.Expect(this.CommandPrompt, new ExpectedHandler(delegate { Debug.Print("GOT PROMPT"); })) < 0)
                {
                    promptatt++;
                    this.writeCRLF();
                }
                else
                {
                    break;
                }
            }
            if (promptatt >= 5) return false;
            else return true;
        }

        #region Private/Internal Members
        protected void writeLine(string msg)
        {
            // No line ending is added, so callers include their own CR or CR LF.
            txbuff = Encoding.UTF8.GetBytes(msg);
            sp.Write(txbuff, 0, txbuff.Length);
            Debug.Print("Sending:::");
            Debug.Print(msg);
        }

        protected void writeCRLF()
        {
            sp.WriteByte(CR);
            sp.WriteByte(LF);
        }

        public int CheckForPrompt()
        {
            writeCRLF();
            // A tie goes to the earlier entry in the array, so NO CARRIER wins if both appear. A
            // timeout or a full buffer returns NORESP.
            switch (ExpectEither(new string[] { "NO CARRIER",  CommandPrompt }))
            {
                case 0: Debug.Print("Connection Dropped"); return ((int)ERROR.NOCARRIER);
                case 1: Debug.Print("GOT CONSOLE PROMPT, LOGGED IN."); bLoggedIn = true; return SUCCESS;
            }
            return ((int)ERROR.NORESP);
        }

        public int Login()
        {
            bool bsendUN = false;
            bool bsentPW = false;
            int rval = 0;
            _loginatt = 0;

            // If bLoggedIn is already true, the loop is skipped and SUCCESS comes back without any
            // I/O.
            while (_loginatt < MAXLOGINS && !bLoggedIn)
            {
                // A CR LF goes out before waiting again only on retries, while bSendExtraCRLF is
                // set and no username is pending.
                if (!bsendUN && bSendExtraCRLF && _loginatt > 0)
                {
                    writeCRLF();
                    Debug.Print("SENDING CR LF");
                }

                // In the normal flow, the login prompt costs attempt 1 and the username is sent,
                // then the password is sent, then the command prompt ends the loop logged in. With
                // a wrong password, each new login prompt costs another attempt, and after the
                // fifth the method returns NOLOGIN.
                rval = ExpectEither(new string[] { "NO CARRIER", LoginPrompt, PasswordPrompt, CommandPrompt });

                switch (rval)
                {
                    case 0: Debug.Print("Connection Dropped"); return ((int)PosixSession.ERROR.NOCARRIER);

                    case 1: //Send Username if ever receive login prompt again
                        bsendUN = true; // Sends until bsendUN goes false
                        Debug.Print("LOGIN PROMPT RECEIVED");
                        Debug.Print("Sending UserName: " + _username);
                        this.writeLine(_username + (char)CR);                       
                        _loginatt++;
                        bsentPW = false;
                        break;
                    // A password prompt uses up an attempt only when it follows another one, so a
                    // remote that keeps asking for the password gives up after MAXLOGINS.
                    case 2: // Send Password upon passwordprompt reception
                        if (bsentPW) _loginatt++;
                        bsentPW = true;
                        Debug.Print("GOT PASSWORD PROMPT");
                        Debug.Print("Sending Password.");
                        this.writeLine(_password + (char)CR);
                        break;
                    case 3: // If Commandprompt received wait 
                        Debug.Print("GOT CONSOLE PROMPT, LOGGED IN.");
                        bLoggedIn = true;
                        break;
                    // This covers -1 (timeout) and -2 (buffer full); each costs an attempt and
                    // makes the extra CR LF possible again.
                    default:
                        _loginatt++;
                        bsendUN = false;
                        Debug.Print("LOGIN ERROR: " + rval.ToString());
                        break;
                }
            }
            if (!bLoggedIn)
            {
                return (int)ERROR.NOLOGIN;
            }
            return SUCCESS;
        }

        //Return Code of zero if search for string is succefull. Negative number otherwise
        public int Expect(string query, ExpectedHandler handler)
        {
            // Returns 0 and runs handler once the query appears anywhere in the text received
            // since entry, so a match may span many reads. It returns -2 after MAXBUFF bytes
            // without a match. It returns -1 after more than MAXERR empty reads, a count that
            // arriving data does not reset, so with MAXERR 10 the eleventh empty read ends the
            // call.
            StringBuilder resp = new StringBuilder();
            int timeoutatt = 0;
            buffl = 0;
            Array.Clear(buff, 0, MAXBUFF);
            while (true)
            {
                int temp;
                // A result of 0 or less counts as an empty read, so a received zero byte is
                // treated as no data.
                if ((temp = Zmodem.Zmodem.readline(sp, READTIMEOUT)) > 0)//See if data is available to read
                {
                    buff[buffl++] = (byte)(temp & 0x7F); //Simplify input to letters and numbers
                    resp.Append(Encoding.UTF8.GetChars(buff, buffl - 1, 1));
                }
                else
                    timeoutatt++;
                if (buffl > 0)
                {
                    if (resp.ToString().IndexOf(query) >= 0)
                    {
                        Debug.Print(resp.ToString());
                        // Anything after the match is thrown away, so it can't satisfy the next
                        // Expect.
                        if (sp.BytesToRead > 0)
                            sp.DiscardInBuffer();
                        handler();
                        return 0;
                    }
                }
                if (buffl >= MAXBUFF) { return -2; }
                if (timeoutatt > MAXERR)
                {
                    Debug.Print("MAX Attempts reached, This came in:" + resp.ToString());
                    return -1;
                }
            }
        }
        //Return int array with -2 buffer full. -1 Timeout. 0 array index value if only one string . Not very robust
        public int ExpectEither(ushort maxattempts, params string[] queries)
        {
            // The previous MAXERR is restored after the call.
            ushort _maxatt_tmp = MAXERR;

            MAXERR = maxattempts;
            int ret = this.ExpectEither(queries);
            MAXERR = _maxatt_tmp;
            return ret;
        }
        public int ExpectEither(params string[] queries)
        {
            StringBuilder resp = new StringBuilder();
            int timeoutatt = 0;
            buffl = 0;
            Array.Clear(buff, 0, MAXBUFF);
            while (true)
            {
                int temp;
                int i;
                if ((temp = Zmodem.Zmodem.readline(sp, READTIMEOUT)) > 0)//See if data is available to read
                {
                    buff[buffl++] = (byte)(temp & 0x7F); //Simplify input to letters and numbers
                    resp.Append(Encoding.UTF8.GetChars(buff, buffl - 1, 1));
                }
                else
                    timeoutatt++;
                if (buffl > 0)
                {
                    for (i = 0; i < queries.Length; i++)
                    {
                        // Queries are tested in array order after every byte, so the first query
                        // to complete in the text wins. If two complete on the same byte, the
                        // lower index is returned.
                        if (resp.ToString().IndexOf(queries[i]) >= 0)
                        {
                            Debug.Print("ExpectEither(): " + resp.ToString());
                            if (sp.BytesToRead > 0)
                                sp.DiscardInBuffer();
                            return i;
                        }
                    }
                }
                if (buffl >= MAXBUFF) { return -2; }
                if (timeoutatt > MAXERR)
                {
                    Debug.Print("MAX Attempts reached, This came in:" + resp.ToString());
                    return -1;
                }
            }
        }

        public int SendCommand(string command)
        {
            // command must carry its own line ending, and only NO CARRIER or the command prompt
            // ends the wait.
            writeLine(command);
            switch (ExpectEither(new string[] { "NO CARRIER", CommandPrompt }))
            {
                case 0: Debug.Print("NO CARRIER RECEIVED"); return ((int)ERROR.NOCARRIER); 
                case 1: return SUCCESS;
            }
            return ((int)ERROR.NORESP);
        }

        #endregion

        #region lambdas
        /// <summary>
        /// Expect runs this only on a match, just before it returns 0.
        /// </summary>
        public delegate void ExpectedHandler();
        public delegate void ExpectedHandlerWithOutput(string output);
        #endregion
    }
}
