// STAND-IN for the receiver behind the serial port COM1 (a device, not rebuilt), used by the serial port
// stand-in (SerialPort.cs). It checks each frame and answers GETID, RESET, AUTOTEST, POWERTEMP, the
// two BREAKRETs and LEDs off from its state. After a reset it reboots: for BootTime a star enters
// its MSL bootloader, which answers ERASE and then each S-record with Next, End after the last one,
// or an error line, and reboots. Its settings come from the environment (see README.md) and are
// read when the port opens; while they stay the same the receiver keeps its state.
using System.Globalization;
using System.Text;

namespace System.IO.Ports
{
    internal class Receiver
    {
        public const string PortName = "COM1";
        private static readonly Receiver receiver = new Receiver();

        const int BootTime = 3000;
        const string VersionMSL = "2.10";
        const string BuildMSL = "B12";
        const string BootBD = "5.2";
        const string CoreBD = "3.0";
        const string RefBD = "R4";
        const string MonitorBD = "M1.6";

        private enum Mode { Firmware, Bootloader, Programming }

        private string settings;
        private bool silent;
        private bool monitor;
        private bool externalPower;
        private byte battery;
        private byte[] autotest;
        private Mode mode;
        private DateTime bootEnd;
        private readonly StringBuilder line = new StringBuilder();

        /// <summary>
        /// The receiver on portName, or null when no receiver stands behind that name.
        /// </summary>
        public static Receiver Attach(string portName)
        {
            if (portName != PortName)
                return null;
            receiver.ReadSettings();
            return receiver;
        }

        private static string Setting(string name, string byDefault)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? byDefault : value;
        }

        private void ReadSettings()
        {
            string[] values = { Setting("PM700_SILENT", "0"), Setting("PM700_MONITOR", "0"),
                Setting("PM700_EXTERNAL_POWER", "1"), Setting("PM700_BATTERY", "100"), Setting("PM700_AUTOTEST", "0,0") };
            lock (this)
            {
                if (string.Join(";", values) == settings)
                    return;
                settings = string.Join(";", values);
                silent = values[0] == "1";
                monitor = values[1] == "1";
                externalPower = values[2] == "1";
                battery = byte.Parse(values[3], CultureInfo.InvariantCulture);
                string[] bytes = values[4].Split(',');
                autotest = new byte[] { byte.Parse(bytes[0], CultureInfo.InvariantCulture), byte.Parse(bytes[1], CultureInfo.InvariantCulture), 0, 0, 0, 0, 0 };
                mode = Mode.Firmware;
                bootEnd = DateTime.MinValue;
                line.Clear();
            }
        }

        /// <summary>
        /// Takes one write of the loader and gives the receiver's answer, empty when it says
        /// nothing.
        /// </summary>
        public byte[] Receive(byte[] bytes)
        {
            lock (this)
            {
                if (bytes.Length > 0 && bytes[0] == 0x02)
                    return mode == Mode.Firmware ? AnswerFrame(bytes) : new byte[0];
                StringBuilder answer = new StringBuilder();
                foreach (byte b in bytes)
                {
                    if (b == '*' && line.Length == 0)
                    {
                        if (mode == Mode.Firmware && (silent || DateTime.Now < bootEnd))
                            mode = Mode.Bootloader;
                        if (mode == Mode.Bootloader)
                            answer.Append("MSL Bootloader\r\n");
                    }
                    else if (mode != Mode.Firmware)
                    {
                        line.Append((char)b);
                        if (line.Length >= 2 && line[line.Length - 2] == '\r' && line[line.Length - 1] == '\n')
                        {
                            answer.Append(AnswerLine(line.ToString(0, line.Length - 2)));
                            line.Clear();
                        }
                    }
                }
                return Encoding.ASCII.GetBytes(answer.ToString());
            }
        }

        private void Reboot()
        {
            mode = Mode.Firmware;
            bootEnd = DateTime.Now.AddMilliseconds(BootTime);
            line.Clear();
        }

        private string AnswerLine(string text)
        {
            if (mode == Mode.Bootloader)
            {
                if (text != "ERASE")
                    return "Error: unknown command\r\n";
                mode = Mode.Programming;
                return "Erase complete\r\nReady to program...\r\n";
            }
            if (!RecordIsGood(text))
            {
                Reboot();
                return "Error: bad record\r\n";
            }
            if (text[1] >= '7')
            {
                // S7, S8 or S9 ends the firmware: the new MSL runs, so a silent receiver is mended.
                silent = false;
                Reboot();
                return "End\r\n";
            }
            return "Next\r\n";
        }

        /// <summary>
        /// An S-record: "S", its type, then hex bytes: the count of the bytes that follow, the
        /// address, the data and a checksum that makes all of them add up to 0xFF.
        /// </summary>
        private static bool RecordIsGood(string text)
        {
            if (text.Length < 4 || text[0] != 'S' || text[1] < '0' || text[1] > '9' || text.Length % 2 != 0)
                return false;
            int sum = 0;
            for (int idx = 2; idx < text.Length; idx += 2)
            {
                int value;
                if (!int.TryParse(text.Substring(idx, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                    return false;
                sum += value;
            }
            return Convert.ToInt32(text.Substring(2, 2), 16) == text.Length / 2 - 2 && (sum & 0xFF) == 0xFF;
        }

        private byte[] AnswerFrame(byte[] frame)
        {
            if (silent || DateTime.Now < bootEnd)
                return new byte[0];
            if (frame.Length < 6 || frame.Length != frame[3] + 6 || frame[frame.Length - 1] != 0x03)
                return new byte[0];
            byte checksum = 0;
            for (int idx = 1; idx < frame.Length - 2; idx++)
                checksum += frame[idx];
            if (checksum != frame[frame.Length - 2])
                return new byte[0];

            if (frame[2] == 0x6F)
                return Encoding.ASCII.GetBytes("MSL,VERSION," + VersionMSL + "," + BuildMSL + ";");
            if (frame[2] != 0x99 || frame.Length < 8 || frame[4] != 0x0A)
                return new byte[0];
            switch (frame[5])
            {
                case 0xAE:
                    return Frame(0xAF, Encoding.ASCII.GetBytes("ProMark700"));
                case 0xB1:
                    Reboot();
                    return new byte[] { 0x06 };
                case 0xB5:
                    return new byte[] { 0x06 };
                case 0xB2:
                    return Frame(0xB3, autotest);
                case 0xAA:
                    return Frame(0xAB, new byte[] { (byte)(externalPower ? 120 : 40), 25, 0, battery, 0, 0 });
                case 0xB6:
                    if (monitor)
                        return Encoding.ASCII.GetBytes("BD,MONITOR,VERSION," + MonitorBD + ";");
                    return Encoding.ASCII.GetBytes("BD,VERSION," + BootBD + "," + CoreBD + ",REFVER," + RefBD + ";");
            }
            return new byte[0];
        }

        private static byte[] Frame(byte code, byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 8];
            frame[0] = 0x02;
            frame[2] = 0x99;
            frame[3] = (byte)(payload.Length + 2);
            frame[4] = 0x0A;
            frame[5] = code;
            payload.CopyTo(frame, 6);
            for (int idx = 1; idx < frame.Length - 2; idx++)
                frame[frame.Length - 2] += frame[idx];
            frame[frame.Length - 1] = 0x03;
            return frame;
        }
    }
}
