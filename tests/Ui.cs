using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    static class Ui
    {
        #region UI_THREAD
        //*******************************************************************
        // UI Thread
        //*******************************************************************
        // Mono's WinForms serves timers on the first thread that runs a message loop, so every
        // test's WinForms code runs on this one STA thread.
        static readonly BlockingCollection<Action> theQueue = new BlockingCollection<Action>();

        static Ui()
        {
            Thread theThread = new Thread(() => { foreach (Action theWork in theQueue.GetConsumingEnumerable()) theWork(); }) { IsBackground = true };
            theThread.SetApartmentState(ApartmentState.STA);
            theThread.Start();
        }

        /// <summary>
        /// Runs WinForms code on the UI thread and hands back what it threw. With theDismiss, a
        /// timer closes each form that opens meanwhile, such as a dialog or a message box.
        /// </summary>
        public static void Run(Action theAction, bool theDismiss = false)
        {
            Exception        theError = null;
            ManualResetEvent theDone  = new ManualResetEvent(false);
            theQueue.Add(() =>
            {
                System.Windows.Forms.Timer theTimer = new System.Windows.Forms.Timer { Interval = 300 };
                theTimer.Tick += (s, e) => { foreach (Form theForm in Application.OpenForms.Cast<Form>().ToArray()) theForm.Close(); };
                theTimer.Enabled = theDismiss;
                try { theAction(); } catch (Exception e) { theError = e; }
                theTimer.Dispose();
                theDone.Set();
            });
            if (!theDone.WaitOne(60000)) throw new TimeoutException("UI thread still running");
            if (theError != null) throw new Exception("UI thread failed", theError);
        }
        #endregion // UI_THREAD

        #region STAND_INS
        //*******************************************************************
        // Stand-ins
        //*******************************************************************
        public static String StubsDirectory()
        {
            String theDirectory = AppDomain.CurrentDomain.BaseDirectory;
            while (!System.IO.Directory.Exists(Path.Combine(theDirectory, "stubs"))) theDirectory = Path.GetDirectoryName(theDirectory.TrimEnd('/', '\\'));
            return Path.Combine(theDirectory, "stubs");
        }

        /// <summary>
        /// The lines of a stand-in's log, half a second after theCount are there so that any more
        /// can land; a log that never gets them is returned as it stands after ten seconds.
        /// </summary>
        public static String[] LogLines(String thePath, int theCount)
        {
            for (int theTry = 0; theTry < 100 && (!File.Exists(thePath) || File.ReadAllLines(thePath).Length < theCount); theTry++) Thread.Sleep(100);
            Thread.Sleep(500);
            return File.Exists(thePath) ? File.ReadAllLines(thePath) : new String[0];
        }
        #endregion // STAND_INS
    }
}
