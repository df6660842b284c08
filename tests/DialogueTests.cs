/*
 * Drives the framed commands against the receiver on COM1 and checks what the command object reads
 * from its answers. The receiver takes its settings when the port opens and keeps its state while
 * they stay the same. Each test therefore sets them before opening, and the tests that change a
 * setting restore the defaults afterwards.
 */
using System.IO.Ports;
using SPARKPCSoftLoader;
using Xunit;
using Command = SPARKCommand.SPARKCommand;

namespace LoaderTests
{
    /// <summary>
    /// The framed commands, through the form's own port and its DataReceived handler.
    /// </summary>
    public class DialogueTests
    {
        /// <summary>
        /// COM1 is the only name the receiver attaches to; any other name makes Open fail.
        /// </summary>
        static MainForm OpenOnCOM1(out SerialPort port, out Command commands)
        {
            MainForm form = TestLoader.ShowForm();
            port = TestLoader.Field<SerialPort>(form, "serialPort_com");
            port.PortName = "COM1";
            commands = TestLoader.Field<Command>(form, "commands");
            return form;
        }

        [Fact]
        public void HealthyReceiverIsFoundReadAndReset()
        {
            TestLoader.SetReceiver();
            SerialPort port;
            Command commands;
            using (MainForm form = OpenOnCOM1(out port, out commands))
            {
                Assert.True((bool)TestLoader.Call(form, "CheckOpenCOMPort"));
                Assert.Equal(Command.CommandResultsEnum.OK, commands.RequestBreakRets(port));
                // Built from the receiver's MSL version 2.10 and build B12, and from the BREAKRET
                // answer carrying boot 5.2, core 3.0 and reference R4.
                Assert.Equal("2.10 (B12)", commands.VersionMSLFW);
                Assert.Equal("R4b5.2 (3.0)", commands.VersionBDFW);
                Assert.False(commands.Monitor);
                Assert.Equal(Command.CommandResultsEnum.OK, commands.RequestPowerTemp(port));
                // The power answer's payload starts at byte 6. Byte 6 is 120 on external power and
                // 40 without, so 50 tells them apart, and byte 9 is the battery level, 100 by
                // default.
                Assert.True(commands.Answer[6] >= 50);
                Assert.Equal(100, commands.Answer[9]);
                Assert.Equal(Command.CommandResultsEnum.OK, commands.RequestReset(port));
                port.Close();
            }
        }

        [Fact]
        public void SilentReceiverIsNotFoundAndDoesNotAnswer()
        {
            TestLoader.SetReceiver(silent: "1");
            SerialPort port;
            Command commands;
            using (MainForm form = OpenOnCOM1(out port, out commands))
            {
                Assert.False((bool)TestLoader.Call(form, "CheckOpenCOMPort"));
                Assert.Equal(Command.CommandResultsEnum.NoAnswer, commands.RequestBreakRets(port));
                port.Close();
            }
            TestLoader.SetReceiver();
        }

        [Fact]
        public void BoardInMonitorModeGivesItsVersion()
        {
            TestLoader.SetReceiver(monitor: "1");
            SerialPort port;
            Command commands;
            using (MainForm form = OpenOnCOM1(out port, out commands))
            {
                Assert.True((bool)TestLoader.Call(form, "CheckOpenCOMPort"));
                Assert.Equal(Command.CommandResultsEnum.OK, commands.RequestBreakRets(port));
                Assert.True(commands.Monitor);
                Assert.Equal("M1.6", commands.VersionBDFW);
                port.Close();
            }
            TestLoader.SetReceiver();
        }
    }
}
