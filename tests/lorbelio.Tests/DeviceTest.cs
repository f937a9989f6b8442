using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using FiscalDevice;
using Xunit;

// One UDP port and static state: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lorbelio.Tests
{
    /// <summary>
    /// Each test gets a fresh device stand-in on 127.0.0.1 and an empty backup root.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected const string Address = "127.0.0.1";
        protected const string Serial = "ST00000001";
        protected readonly Device Device = new Device(IPAddress.Parse(Address), Serial);
        protected readonly StringWriter DeviceLog = new StringWriter();
        protected readonly lorbelio Fsl = new lorbelio();
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lorbelio-" + Guid.NewGuid().ToString("N"))).FullName;
        protected readonly string Document;

        protected DeviceTest()
        {
            Device.Log = TextWriter.Synchronized(DeviceLog);
            Document = Path.Combine(Dir, "document.txt");
            File.WriteAllText(Document, "RECEIPT 1\r\nTOTAL 12,50\r\n");
        }

        /// <summary>
        /// dir\SERIAL\20yyMMdd, the folder of the device's day.
        /// </summary>
        protected string DayFolder
        {
            get { return Path.Combine(Dir, Serial, Device.Now.ToString("yyyyMMdd")); }
        }

        protected string[] Files(string pattern)
        {
            return Directory.Exists(DayFolder) ? Directory.GetFiles(DayFolder, pattern).Select(Path.GetFileName).OrderBy(f => f).ToArray() : new string[0];
        }

        protected string Sign()
        {
            string sign = null, aPath = null, bPath = null;
            Assert.Equal(0, Fsl.FSL_SignDocument(Dir, Address, Document, ref sign, ref aPath, ref bPath));
            return sign;
        }

        public virtual void Dispose()
        {
            Device.Dispose();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Works the modal dialogs from a timer on the test's own thread: each tick posts the next step
    /// (a step that opens a dialog blocks, and the following ticks run inside it). Once the steps
    /// are done, or one failed, every open form is closed, so no window stays open.
    /// </summary>
    public sealed class DialogScript : IDisposable
    {
        private readonly Queue<Action> steps;
        private readonly Timer timer = new Timer { Interval = 300 };
        private Exception error;

        public DialogScript(params Action[] steps)
        {
            this.steps = new Queue<Action>(steps);
            timer.Tick += Tick;
            timer.Start();
        }

        public static Form Top
        {
            get { return Application.OpenForms.Cast<Form>().Last(); }
        }

        public static T Find<T>(string name) where T : Control
        {
            return (T)Top.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// A step that clicks the button captioned text on the topmost form.
        /// </summary>
        public static Action Press(string text)
        {
            return () => Controls(Top).OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        private void Tick(object sender, EventArgs e)
        {
            if (steps.Count == 0 || error != null)
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList()) form.Close();
                return;
            }
            // Posted rather than run here: the timer does not tick again while its handler runs.
            Action step = steps.Dequeue();
            Top.BeginInvoke((MethodInvoker)delegate
            {
                try
                {
                    step();
                }
                catch (Exception exception)
                {
                    error = exception;
                }
            });
        }

        public void Dispose()
        {
            timer.Dispose();
            if (error != null) throw new Exception("dialog step failed", error);
        }
    }
}
