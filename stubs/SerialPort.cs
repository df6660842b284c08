// STAND-IN, not the real serial port: compiled into the loader in place of System.dll's SerialPort
// on a non-Windows OS, where Mono's SerialPort never raises DataReceived. Each port is a receiver
// stand-in (Receiver.cs): what is written goes to it, and its answer comes back on the port's own
// thread a little later, raising DataReceived there, as bytes on a wire do.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort : Component
    {
        /// <summary>
        /// Time for a write to cross the wire and for the receiver to answer.
        /// </summary>
        const int WireDelay = 20;

        private string portName = "COM1";
        public string PortName
        {
            get { return portName; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("PortName");
                portName = value;
            }
        }

        private int baudRate = 9600;
        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }

        private int readBufferSize = 4096;
        public int ReadBufferSize
        {
            get { return readBufferSize; }
            set { readBufferSize = value; }
        }

        private string newLine = "\n";
        public string NewLine
        {
            get { return newLine; }
            set { newLine = value; }
        }

        private volatile bool isOpen;
        public bool IsOpen
        {
            get { return isOpen; }
        }

        public event SerialDataReceivedEventHandler DataReceived;

        private BlockingCollection<byte[]> toReceiver;
        private readonly Queue<byte> input = new Queue<byte>();

        public SerialPort(IContainer container)
        {
            container.Add(this);
        }

        /// <summary>
        /// The receiver's port and COM2, behind which nothing stands: opening it fails, as with a
        /// port that another program holds.
        /// </summary>
        public static string[] GetPortNames()
        {
            return new string[] { Receiver.PortName, "COM2" };
        }

        public void Open()
        {
            if (isOpen)
                throw new InvalidOperationException("The port is already open.");
            Receiver receiver = Receiver.Attach(portName);
            if (receiver == null)
                throw new IOException("The port '" + portName + "' cannot be opened.");
            lock (input)
                input.Clear();
            BlockingCollection<byte[]> queue = new BlockingCollection<byte[]>();
            toReceiver = queue;
            Thread wire = new Thread(() => Deliver(queue, receiver));
            wire.IsBackground = true;
            wire.Start();
            isOpen = true;
        }

        public void Close()
        {
            if (!isOpen)
                return;
            isOpen = false;
            toReceiver.CompleteAdding();
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
                throw new InvalidOperationException("The port is closed.");
            byte[] bytes = new byte[count];
            Array.Copy(buffer, offset, bytes, 0, count);
            toReceiver.Add(bytes);
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void WriteLine(string text)
        {
            Write(text + newLine);
        }

        public int BytesToRead
        {
            get { lock (input) return input.Count; }
        }

        public int ReadByte()
        {
            lock (input)
                return input.Count > 0 ? input.Dequeue() : -1;
        }

        public string ReadExisting()
        {
            StringBuilder text = new StringBuilder();
            lock (input)
                while (input.Count > 0)
                    text.Append((char)input.Dequeue());
            return text.ToString();
        }

        /// <summary>
        /// The port's thread: hands each write to the receiver and raises DataReceived for its
        /// answer, until the port is closed.
        /// </summary>
        private void Deliver(BlockingCollection<byte[]> queue, Receiver receiver)
        {
            foreach (byte[] bytes in queue.GetConsumingEnumerable())
            {
                Thread.Sleep(WireDelay);
                byte[] answer = receiver.Receive(bytes);
                if (answer.Length == 0 || queue.IsAddingCompleted)
                    continue;
                lock (input)
                    foreach (byte b in answer)
                        input.Enqueue(b);
                SerialDataReceivedEventHandler handler = DataReceived;
                if (handler != null)
                    handler(this, null);
            }
        }
    }
}
