using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SPARKPCSoftLoader;
using Xunit;

// The receiver stand-in, its settings and the registry are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoaderTests
{
    /// <summary>
    /// Reaches the loader as the program joins it: a MainForm shown as Program shows it, its
    /// parts read through their fields, and upgrade files made here.
    /// </summary>
    static class TestLoader
    {
        public static MainForm ShowForm()
        {
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
        }

        /// <summary>
        /// Runs the form's message loop until done holds or the seconds run out.
        /// </summary>
        public static bool RunUntil(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        /// <summary>
        /// Runs run, answering each message box that it shows with answer, and gives the boxes'
        /// captions.
        /// </summary>
        public static List<string> AnswerMessageBoxes(DialogResult answer, Action run)
        {
            List<string> captions = new List<string>();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                    {
                        captions.Add(box.Text);
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                run();
            }
            return captions;
        }

        /// <summary>
        /// Settings of the receiver stand-in behind the ports: null for its default.
        /// </summary>
        public static void SetReceiver(string silent = null, string monitor = null)
        {
            Environment.SetEnvironmentVariable("PM700_SILENT", silent);
            Environment.SetEnvironmentVariable("PM700_MONITOR", monitor);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "PM700Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// An upgrade file: a ZIP archive of the descriptor (left out when null) and the given
        /// files, as name and content pairs.
        /// </summary>
        public static string UpgradeFile(string descriptor, params string[] nameAndContent)
        {
            string file = Path.Combine(NewFolder(), "upgrade.bin");
            using (ZipArchive archive = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                if (descriptor != null)
                    Write(archive, "descriptor.txt", descriptor);
                for (int idx = 0; idx < nameAndContent.Length; idx += 2)
                    Write(archive, nameAndContent[idx], nameAndContent[idx + 1]);
            }
            return file;
        }

        static void Write(ZipArchive archive, string name, string content)
        {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                writer.Write(content);
        }

        /// <summary>
        /// An MSL firmware of S-records: a header, data records and the S9 end record, one a line.
        /// </summary>
        public static string[] MSLRecords(int dataRecords)
        {
            return new[] { Record("S0", 0, new byte[] { 0x50, 0x4D }) }
                .Concat(Enumerable.Range(0, dataRecords).Select(idx => Record("S1", idx * 16, Enumerable.Repeat((byte)idx, 16).ToArray())))
                .Concat(new[] { Record("S9", 0, new byte[0]) }).ToArray();
        }

        static string Record(string type, int address, byte[] data)
        {
            byte[] bytes = new byte[] { (byte)(data.Length + 3), (byte)(address >> 8), (byte)address }.Concat(data).ToArray();
            byte checksum = (byte)~bytes.Sum(b => b);
            return type + string.Concat(bytes.Concat(new[] { checksum }).Select(b => b.ToString("X2")));
        }
    }
}
