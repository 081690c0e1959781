/*
 * Tests the program and its window. The program is started as Kiosko.exe under mono and must still
 * be running after four seconds. A callback is made from a worker thread, and the file methods are
 * run in a temporary directory. The assembly attribute stops test classes from running at once,
 * so, for example, two printer tests never listen on the same port together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kiosko.Tests
{
    public class WindowTests
    {
        // The program starts its window and keeps running until it is closed.
        [Fact]
        public void ProgramOpensTheWindow()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Kiosko.exe");
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" testapp") { UseShellExecute = false }))
            {
                // Exiting within four seconds fails the test, and a process still running is
                // killed afterwards. The exit code is read only when it exited.
                bool exited = p.WaitForExit(4000);
                if (!exited) p.Kill();
                Assert.False(exited, "Kiosko.exe exited with " + (exited ? p.ExitCode : 0));
            }
        }

        // A callback made from another thread is run on the window's UI thread.
        [Fact]
        public void CallbackFromAnotherThreadReachesTheWindow()
        {
            using (Kiosko window = new Kiosko("testapp"))
            {
                window.Show();
                Exception error = null;
                // Any exception is stored and asserted after Join, since an exception thrown on t
                // would not fail the test by itself.
                Thread t = new Thread(() => { try { window.Callback("gw_test", "reply"); } catch (Exception e) { error = e; } });
                t.Start();
                t.Join();
                // Lets the UI thread handle queued messages, such as work passed to it from t,
                // before the checks run.
                Application.DoEvents();
                Assert.Null(error);
                Assert.Same(window, Gateway.Clover.callback);
            }
        }

        // Files written, read, copied and deleted through the window's methods.
        [Fact]
        public void FilesThroughTheWindow()
        {
            // Each run gets a new directory, which is deleted with its contents at the end.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            using (Kiosko window = new Kiosko("testapp"))
            {
                string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
                Assert.True(window.FileWrite(a, "hola\nmundo"));
                Assert.Equal("hola\nmundo", window.FileRead(a));
                // Reading a missing file gives an empty string, not an exception.
                Assert.Equal("", window.FileRead(Path.Combine(dir, "missing.txt")));
                Assert.True(window.FileWrite(b, "old"));
                // Copying onto an existing file replaces its contents.
                Assert.True(window.FileCopy(a, b));
                Assert.Equal("hola\nmundo", window.FileRead(b));
                // Copying from a missing source returns false.
                Assert.False(window.FileCopy(Path.Combine(dir, "missing.txt"), b));
                window.FileDelete(a);
                Assert.False(File.Exists(a));
            }
            Directory.Delete(dir, true);
        }
    }
}
