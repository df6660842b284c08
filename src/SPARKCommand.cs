/*
 * Drives a request and answer exchange with a device over a serial port: each public request
 * builds a framed command, writes it, waits for an answer, then checks or parses the bytes. The
 * Send helpers reset the shared answer buffer and set the status to Sent. GetAnswer then polls
 * that status until ReadAnswer, the only member here that sets Received, has filled the buffer, or
 * until about two seconds pass. Every request takes these steps in this order on one shared
 * status, buffer and length, so two requests run at once on one instance would overwrite each
 * other's answer. RequestBreakRets chains two exchanges and keeps the two parsed version strings
 * and the monitor flag.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace SPARKCommand
{
    public class SPARKCommand
    {
        /// <summary>
        /// Status moves from None to Sent in a Send helper, then to Received or Error in
        /// ReadAnswer; GetAnswer treats anything but Received as failure.
        /// </summary>
        public enum CommandStatusEnum
        {
            None,
            Sent,
            Received,
            Error
        }

        /// <summary>
        /// Results of the Request methods in the order they are checked: port closed before
        /// writing, no Received status within the wait, content mismatch, then success.
        /// </summary>
        public enum CommandResultsEnum
        {
            SendFailed,
            NoAnswer,
            BadAnswer,
            OK
        }

        private CommandStatusEnum commandStatus;
        public CommandStatusEnum CommandStatus
        {
            get { return commandStatus; }
            set { commandStatus = value; }
        }
        private string errorMessage;
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        /// <summary>
        /// One 255-byte buffer reused by every exchange; ReadAnswer stops at its length, and bytes
        /// past AnswerLength are leftovers from earlier answers.
        /// </summary>
        private byte[] answer = new byte[255];
        public byte[] Answer
        {
            get { return answer; }
            set { answer = value; }
        }

        /// <summary>
        /// Count of valid bytes in answer. Only the Send helpers reset it to zero and ReadAnswer
        /// appends from it, so two ReadAnswer calls within one exchange join their bytes.
        /// </summary>
        private long answerLength;
        public long AnswerLength
        {
            get { return answerLength; }
            set { answerLength = value; }
        }

        private string versionMSLFW = "";
        public string VersionMSLFW
        {
            get { return versionMSLFW; }
            set { versionMSLFW = value; }
        }

        private string versionBDFW = "";
        public string VersionBDFW
        {
            get { return versionBDFW; }
            set { versionBDFW = value; }
        }

        /// <summary>
        /// Set true by RequestBreakRets when a board answer carries MONITOR; nothing in this class
        /// sets it back to false, not even Initialize.
        /// </summary>
        private bool monitor;
        public bool Monitor
        {
            get { return monitor; }
            set { monitor = value; }
        }

        /// <summary>
        /// Clears status, length and message but leaves the version strings, the monitor flag and
        /// the buffer contents as they are.
        /// </summary>
        public void Initialize()
        {
            commandStatus = SPARKCommand.CommandStatusEnum.None;
            answerLength = 0;
            errorMessage = "";
        }

        /// <summary>
        /// Drains what the port holds into answer after a fixed pause. It returns true and marks the
        /// command Received whenever the port is open, unless the read failed and left it in Error.
        /// </summary>
        public bool ReadAnswer(SerialPort stream)
        {
            bool complete = false;
            if (stream.IsOpen)
            { 
                try
                {
                    // The pause lets more of the answer arrive, since the loop below stops as soon
                    // as BytesToRead drops to zero.
                    System.Threading.Thread.Sleep(200);
                    // Stops at 255 bytes; anything beyond stays in the port for a later read.
                    while (stream.BytesToRead > 0 && answerLength < answer.Length)
                        answer[answerLength++] = (byte)stream.ReadByte();
                }
                catch (InvalidOperationException except)
                {
                    // SerialPort raises InvalidOperationException when the port is not open, for
                    // example if it closes during the read; bytes read before that stay counted in
                    // answerLength.
                    ErrorMessage = except.Message;
                    commandStatus = CommandStatusEnum.Error;
                }
                finally
                {
                    // Runs after success and after the catch alike; an Error status, whether set
                    // by the catch or already present, stays, so that call returns false.
                    if (commandStatus != CommandStatusEnum.Error)
                    {
                        complete = true;
                        commandStatus = CommandStatusEnum.Received;
                    }
                }

                return complete;
            }
            else
                return false;
        }

        public bool CheckIfSparkConnected(SerialPort serialPort)
        {
            if (!SendGETID(serialPort))
                return false;
            if (!GetAnswer())
                return false;
            // Indexes into the fixed 255-byte buffer. An answer too short to reach offset 15 fails,
            // so leftover bytes of an earlier answer are never compared.
            if ( answerLength < 16 || Answer[6] != (byte)'P' || Answer[7] != (byte)'r' || Answer[8] != (byte)'o' || Answer[9] != (byte)'M'
                || Answer[10] != (byte)'a' || Answer[11] != (byte)'r' || Answer[12] != (byte)'k' || Answer[13] != (byte)'7'
                || Answer[14] != (byte)'0' || Answer[15] != (byte)'0' )
                return false;
            return true;
        }

        public CommandResultsEnum RequestReset(SerialPort serialPort)
        {
            if (!SendReset(serialPort))
                return CommandResultsEnum.SendFailed;
            if (!GetAnswer())
                return CommandResultsEnum.NoAnswer;
            // Only the first byte is checked and answerLength is not, so any answer whose first
            // buffer byte is 6 gives OK.
            if (Answer[0] != 6)
                return CommandResultsEnum.BadAnswer;
            return CommandResultsEnum.OK;
        }

        public CommandResultsEnum RequestAutoTest(SerialPort serialPort)
        {
            if (!SendGETAUTOTEST(serialPort))
                return CommandResultsEnum.SendFailed;
            if (!GetAnswer())
                return CommandResultsEnum.NoAnswer;
            // Compares the first six bytes to a fixed header; the bytes after them are left in
            // Answer for the caller.
            if (Answer[0] != 0x02 || Answer[1] != 0x00 || Answer[2] != 0x99 || Answer[3] != 0x09 || Answer[4] != 0x0A || Answer[5] != 0xB3)
                return CommandResultsEnum.BadAnswer;
            return CommandResultsEnum.OK;
        }

        public CommandResultsEnum RequestPowerTemp(SerialPort serialPort)
        {
            if (!SendGETPOWERTEMP(serialPort))
                return CommandResultsEnum.SendFailed;
            if (!GetAnswer())
                return CommandResultsEnum.NoAnswer;
            // Same check as RequestAutoTest but with 0x08 and 0xAB in the fourth and sixth places.
            if (Answer[0] != 0x02 || Answer[1] != 0x00 || Answer[2] != 0x99 || Answer[3] != 0x08 || Answer[4] != 0x0A || Answer[5] != 0xAB)
                return CommandResultsEnum.BadAnswer;
            return CommandResultsEnum.OK;
        }

        public CommandResultsEnum SwitchOFFLeds(SerialPort serialPort)
        {
            if (!SendSwitchOFFLeds(serialPort))
                return CommandResultsEnum.SendFailed;
            if (!GetAnswer())
                return CommandResultsEnum.NoAnswer;
            if (Answer[0] != 0x06)
                return CommandResultsEnum.BadAnswer;
            return CommandResultsEnum.OK;
        }

        public CommandResultsEnum RequestBreakRets(SerialPort serialPort)
        {
            if (!SendSPARKBREAKRET(serialPort))
                return CommandResultsEnum.SendFailed;
            if (!GetAnswer())
                return CommandResultsEnum.NoAnswer;

            // Decodes only the answerLength bytes of this answer, so no leftover bytes of an
            // earlier answer end up in a token.
            string parseString = System.Text.Encoding.UTF8.GetString(answer, 0, (int)answerLength);
            // Splits on both ';' and ','; empty tokens between adjacent delimiters are kept and
            // count as tokens in the state machine below.
            char[] delimiters = new char[] { ';', ',' };
            string[] parsedAnswer = parseString.Split(delimiters);
            // etap is the parser state: 0 before a token containing VERSION, 1 when the next token
            // is the version, 2 when the next token is appended in parentheses. Example:
            // "A;VERSION;1.2,X7" gives "1.2 (X7)"; if VERSION is the last token the string stays
            // empty.
            int etap = 0;
            versionMSLFW = "";
            foreach (string token in parsedAnswer)
            {
                if (token.Contains("VERSION"))
                    etap = 1;
                else
                    if (etap == 1)
                    {
                        versionMSLFW = token;
                        etap = 2;
                    }
                    else
                        if (etap == 2)
                        {
                            versionMSLFW += " (" + token + ")";
                            break;
                        }
            }
            // An answer without a version is a bad answer.
            if (versionMSLFW.Length == 0)
                return CommandResultsEnum.BadAnswer;

            // The second exchange runs only after the first one yielded a version, and it reuses
            // the same buffer, so the first answer's bytes are overwritten from index 0.
            if (!SendBDBREAKRET(serialPort))
                return CommandResultsEnum.SendFailed;

            if (!GetAnswer())
                return CommandResultsEnum.NoAnswer;

            parseString = System.Text.Encoding.UTF8.GetString(answer, 0, (int)answerLength);
            parsedAnswer = parseString.Split(delimiters);

            // Here etap is 1 after VERSION, 2 after the boot part, 3 after the core part and 4
            // after a REFVER token. MONITOR is tested first in each token, and once monitor is
            // true, including from an earlier call, the single token after VERSION is the whole
            // version.
            etap = 0;
            versionBDFW = "";
            string bootVersion = "";
            string core_ver = "";

            foreach (string token in parsedAnswer)
            {
                if (token.Contains("MONITOR"))
                    monitor = true;
                else
                    if (token.Contains("VERSION"))
                        etap = 1;
                    else
                        if (etap == 1 && monitor == true)
                        {
                            versionBDFW = token;
                            break;
                        }
                        else
                            if (etap == 1)
                            {
                                bootVersion = token;
                                etap = 2;
                            }
                            else
                                if (etap == 2)
                                {
                                    core_ver = token;
                                    etap = 3;
                                }
                                else
                                    if (etap == 3)
                                    {
                                        // In state 3 other tokens are skipped until REFVER or
                                        // CORE_VER. Example: "VERSION;1.0;2.3;REFVER;7" gives
                                        // "7b1.0 (2.3)", while "VERSION;1.0;2.3;CORE_VER" gives
                                        // "1.0 (2.3)".
                                        if ( token.Contains("REFVER"))
                                            etap = 4;
                                        else
                                            if (token.Contains("CORE_VER"))
                                            {
                                                versionBDFW = bootVersion + " (" + core_ver + ")";
                                                break;
                                            }
                                    }
                                    else
                                        if (etap == 4)
                                        {
                                            versionBDFW = token + "b" +  bootVersion + " (" + core_ver + ")";
                                            break;
                                        }
            }

            // Tokens that run out before a version is complete, for instance before REFVER or
            // CORE_VER arrive in state 3, leave versionBDFW empty and give BadAnswer.
            if (versionBDFW.Length == 0)
                return CommandResultsEnum.BadAnswer;

            return CommandResultsEnum.OK;
        }

        /// <summary>
        /// Builds 0x02, 0x00, a fixed byte, a length, the following bytes, a checksum and 0x03. The
        /// length at index 3 counts the bytes after it up to the checksum (cpt - 4), and the
        /// checksum is the byte sum, wrapping past 255, of indexes 1 to cpt-1. Here cpt is 6, so
        /// the length is 2 and 0x00+0x99+0x02+0x0A+0xB1 = 0x156 is stored as 0x56.
        /// </summary>
        private bool SendReset(SerialPort stream)
        {
            byte[] command = new byte[8];
            int cpt = 0;
            command[cpt++] = 0x02;
            command[cpt++] = 0x00;
            command[cpt++] = 0x99;
            command[cpt++] = 0x00;
            command[cpt++] = 0x0A;
            command[cpt++] = 0xB1;
            command[3] = (byte)(cpt - 4);
            byte checksum = 0;
            for (int idx = 1; idx < cpt; idx++)
                checksum += command[idx];
            command[cpt++] = checksum;
            command[cpt++] = 0x03;
            // Write is not in a try, so a port error from it reaches the Request caller. Only
            // after it returns are the message cleared, answerLength reset and the status set to
            // Sent for GetAnswer to wait on.
            if (stream.IsOpen)
            {
                stream.Write(command, 0, command.Length);
                    ErrorMessage = "";
                    commandStatus = CommandStatusEnum.Sent;
                    answerLength = 0;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same frame as SendReset with 0xAE last; 0x00+0x99+0x02+0x0A+0xAE = 0x153, stored as
        /// 0x53.
        /// </summary>
        private bool SendGETID(SerialPort stream)
        {
            byte[] command = new byte[8];
            int cpt = 0;
            command[cpt++] = 0x02;
            command[cpt++] = 0x00;
            command[cpt++] = 0x99;
            command[cpt++] = 0x00;
            command[cpt++] = 0x0A;
            command[cpt++] = 0xAE;
            command[3] = (byte)(cpt - 4);
            byte checksum = 0;
            for (int idx = 1; idx < cpt; idx++)
                checksum += command[idx];
            command[cpt++] = checksum;
            command[cpt++] = 0x03;
            if (stream.IsOpen)
            {
                stream.Write(command, 0, command.Length);
                    ErrorMessage = "";
                    commandStatus = CommandStatusEnum.Sent;
                    answerLength = 0;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same frame with 0xB2 last; the sum 0x157 is stored as 0x57.
        /// </summary>
        private bool SendGETAUTOTEST(SerialPort stream)
        {
            byte[] command = new byte[8];
            int cpt = 0;
            command[cpt++] = 0x02;
            command[cpt++] = 0x00;
            command[cpt++] = 0x99;
            command[cpt++] = 0x00;
            command[cpt++] = 0x0A;
            command[cpt++] = 0xB2;
            command[3] = (byte)(cpt - 4);
            byte checksum = 0;
            for (int idx = 1; idx < cpt; idx++)
                checksum += command[idx];
            command[cpt++] = checksum;
            command[cpt++] = 0x03;
            if (stream.IsOpen)
            {
                stream.Write(command, 0, command.Length);
                    ErrorMessage = "";
                    commandStatus = CommandStatusEnum.Sent;
                    answerLength = 0;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same frame with 0xAA last; the sum 0x14F is stored as 0x4F.
        /// </summary>
        private bool SendGETPOWERTEMP(SerialPort stream)
        {
            byte[] command = new byte[8];
            int cpt = 0;
            command[cpt++] = 0x02;
            command[cpt++] = 0x00;
            command[cpt++] = 0x99;
            command[cpt++] = 0x00;
            command[cpt++] = 0x0A;
            command[cpt++] = 0xAA;
            command[3] = (byte)(cpt - 4);
            byte checksum = 0;
            for (int idx = 1; idx < cpt; idx++)
                checksum += command[idx];
            command[cpt++] = checksum;
            command[cpt++] = 0x03;
            if (stream.IsOpen)
            {
                stream.Write(command, 0, command.Length);
                    ErrorMessage = "";
                    commandStatus = CommandStatusEnum.Sent;
                    answerLength = 0;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// No bytes follow the length, so index 3 becomes 0 and the checksum is just 0x6F; the
        /// 6-byte array holds exactly the built frame.
        /// </summary>
        private bool SendSPARKBREAKRET(SerialPort stream)
        {
            byte[] command = new byte[6];
            int cpt = 0;
            command[cpt++] = 0x02;
            command[cpt++] = 0x00;
            command[cpt++] = 0x6F;
            command[cpt++] = 0x00;
            command[3] = (byte)(cpt - 4);
            byte checksum = 0;
            for (int idx = 1; idx < cpt; idx++)
                checksum += command[idx];
            command[cpt++] = checksum;
            command[cpt++] = 0x03;
            if (stream.IsOpen)
            {
                stream.Write(command, 0, command.Length);
                    ErrorMessage = "";
                    commandStatus = CommandStatusEnum.Sent;
                    answerLength = 0;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The 0x02 written at index 3 is overwritten by the computed length, which is also 2;
        /// 0x00+0x99+0x02+0x0A+0xB6 = 0x15B, stored as 0x5B.
        /// </summary>
        private bool SendBDBREAKRET(SerialPort stream)
        {
            byte[] command = new byte[8];
            int cpt = 0;
            command[cpt++] = 0x02;
            command[cpt++] = 0x00;
            command[cpt++] = 0x99;
            command[cpt++] = 0x02;
            command[cpt++] = 0x0A;
            command[cpt++] = 0xB6;
            command[3] = (byte)(cpt - 4);
            byte checksum = 0;
            for (int idx = 1; idx < cpt; idx++)
                checksum += command[idx];
            command[cpt++] = checksum;
            command[cpt++] = 0x03;
            if (stream.IsOpen)
            {
                stream.Write(command, 0, command.Length);
                    ErrorMessage = "";
                    commandStatus = CommandStatusEnum.Sent;
                    answerLength = 0;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Two extra bytes after 0xB5 make cpt 8, so the length is 4;
        /// 0x00+0x99+0x04+0x0A+0xB5+0x01+0x00 = 0x15D, stored as 0x5D, and the 10-byte array
        /// matches the frame.
        /// </summary>
        private bool SendSwitchOFFLeds(SerialPort stream)
        {
            byte[] command = new byte[10];
            int cpt = 0;
            command[cpt++] = 0x02;
            command[cpt++] = 0x00;
            command[cpt++] = 0x99;
            command[cpt++] = 0x04;
            command[cpt++] = 0x0A;
            command[cpt++] = 0xB5;
            command[cpt++] = 0x01;
            command[cpt++] = 0x00;
            command[3] = (byte)(cpt - 4);
            byte checksum = 0;
            for (int idx = 1; idx < cpt; idx++)
                checksum += command[idx];
            command[cpt++] = checksum;
            command[cpt++] = 0x03;
            if (stream.IsOpen)
            {
                stream.Write(command, 0, command.Length);
                    ErrorMessage = "";
                    commandStatus = CommandStatusEnum.Sent;
                    answerLength = 0;
                return true;
            }
            else
                return false;
        }

        private bool GetAnswer()
        {
            // Up to 40 sleeps of 50 ms, about two seconds. The do-while always sleeps at least
            // once, and the loop ends as soon as the status leaves Sent.
            int timeOut = 40;
            do
            {
                System.Threading.Thread.Sleep(50);  // 50ms
                timeOut--;
            } while (commandStatus == CommandStatusEnum.Sent && timeOut > 0);

            // Error, or a status still Sent after the timeout, both give false. Only ReadAnswer
            // sets Received in this class and this method only sleeps, so the answer must be read
            // by a ReadAnswer call made elsewhere while this wait runs.
            if ( commandStatus == CommandStatusEnum.Received )
                return true;
            else
                return false;
        }
        
    }

}
