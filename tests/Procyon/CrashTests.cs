/*
 * Runs the built game under mono in a fresh temp folder, which has the binaries but no content,
 * and checks what its crash handler does. Crash owns the folder and deletes it afterwards. CrashIn
 * copies the binaries, points the config's report address at a local receiver process, starts the
 * game, answers its error dialog through Xlib and XTest, and then collects the exception log and
 * every report the receiver saved. The two tests differ only in the answer: Yes must produce
 * exactly one report carrying the logged exception text, and No must produce none.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Procyon.Tests
{
    /// <summary>
    /// Runs Procyon.exe under mono in an empty folder, so its first Content file is missing, with
    /// the report address pointed at a receiver of its own. The crash dialog is answered with keys
    /// sent through the X server's XTest extension (needs a display: xvfb-run).
    /// </summary>
    public class CrashTests
    {
        [Fact]
        public void MissingContentIsLoggedAndTheChosenReportIsReceived()
        {
            string log;
            string[] reports;
            Crash(true, out log, out reports);

            Assert.Contains(".procyon", log);
            Assert.Single(reports);
            // The exception part of the log is the text before the dashed separator line, and the
            // report must contain it verbatim.
            string exceptionText = log.Substring(0, log.IndexOf("----------------------------")).Trim();
            Assert.Contains(exceptionText, reports[0]);
        }

        [Fact]
        public void DeclinedReportIsNotSent()
        {
            string log;
            string[] reports;
            Crash(false, out log, out reports);

            Assert.Contains(".procyon", log);
            Assert.Empty(reports);
        }

        static void Crash(bool sendReport, out string log, out string[] reports)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder
            // name.
            string dir = Path.Combine(Path.GetTempPath(), "procyon-crash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                CrashIn(dir, sendReport, out log, out reports);
            }
            finally
            {
                // CrashIn reads the log and reports before returning, so the recursive delete here
                // comes after everything the asserts need.
                Directory.Delete(dir, true);
            }
        }

        static void CrashIn(string dir, bool sendReport, out string log, out string[] reports)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string reportDir = Path.Combine(dir, "reports");
            // Only the DLLs and the executable are copied, so the game starts without its content
            // files.
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(new[] { Path.Combine(bin, "Procyon.exe") }))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }

            // Binding to port 0 lets the OS choose a free port; the listener is then stopped so
            // the receiver can bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The shipped config, with the address moved to this test's receiver.
            XDocument config = XDocument.Load(Path.Combine(bin, "Procyon.exe.config"));
            // Single throws unless the config has exactly one ErrorReportUrl entry.
            config.Descendants("add").Single(e => (string)e.Attribute("key") == "ErrorReportUrl").SetAttributeValue("value", "http://127.0.0.1:" + port + "/");
            config.Save(Path.Combine(dir, "Procyon.exe.config"));

            Process receiver = Start("\"" + Path.Combine(bin, "ReportReceiver.exe") + "\" " + port + " \"" + reportDir + "\"", dir, true);
            try
            {
                // Waits for the receiver's first output line before the game starts, so a report
                // cannot be sent before anything is listening.
                Assert.StartsWith("Listening", receiver.StandardOutput.ReadLine());

                Process game = Start("Procyon.exe", dir, false);
                AnswerDialog(game, "Unexpected error", sendReport);
                // HasExited is read once, after the dialog loop ends; a game still running is
                // killed before the assert fails, so no process is left behind.
                bool ended = game.HasExited;
                if (!ended)
                {
                    game.Kill();
                }
                Assert.True(ended, "Procyon did not end in its crash handler");
            }
            finally
            {
                // The receiver is killed and waited for before its folder is read.
                receiver.Kill();
                receiver.WaitForExit();
            }

            log = File.ReadAllText(Path.Combine(dir, "data", "LorreNia", "Procyon", "ExceptionLog.txt"));
            // Each saved report is read in full, one string per file.
            reports = Directory.GetFiles(reportDir).Select(File.ReadAllText).ToArray();
        }

        static Process Start(string arguments, string dir, bool redirect)
        {
            var info = new ProcessStartInfo("mono", arguments)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = redirect,
            };
            // Local application data (the log's home) resolves under XDG_DATA_HOME on mono.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            // HOME also points into the temp folder, so nothing lands in the real home and the
            // delete in Crash removes it all.
            info.EnvironmentVariables["HOME"] = Path.Combine(dir, "home");
            return Process.Start(info);
        }

        /// <summary>
        /// Once the dialog's window exists, focuses it and presses Enter on its default button (Yes),
        /// or Tab first to move to No, and repeats each second until the process ends (at most a
        /// minute).
        /// </summary>
        static void AnswerDialog(Process game, string title, bool yes)
        {
            // A null name opens the display named by the DISPLAY variable; zero means no X server
            // is reachable.
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            Assert.NotEqual(IntPtr.Zero, display);
            try
            {
                // WaitForExit(1000) ends the loop as soon as the game exits, and otherwise paces
                // each pass at one second.
                for (int i = 0; i < 60 && !game.WaitForExit(1000); i++)
                {
                    // The whole window tree is searched again on each pass, because the dialog may
                    // appear only after several seconds.
                    IntPtr dialog = FindWindow(display, XDefaultRootWindow(display), title);
                    if (dialog == IntPtr.Zero)
                    {
                        continue;
                    }
                    // The fake key events go to the focused window, so the dialog is focused
                    // before each press.
                    XSetInputFocus(display, dialog, 2, IntPtr.Zero);
                    if (!yes)
                    {
                        // Sent only when declining, to move off the default button before the
                        // confirming key.
                        PressKey(display, 0xff09);
                    }
                    PressKey(display, 0xff0d);
                }
            }
            finally
            {
                // Closed even when an assert or search throws.
                XCloseDisplay(display);
            }
        }

        static void PressKey(IntPtr display, int keysym)
        {
            // Keysyms are turned into keycodes through the server's current keyboard mapping.
            uint keycode = XKeysymToKeycode(display, (IntPtr)keysym);
            XTestFakeKeyEvent(display, keycode, true, IntPtr.Zero);
            XTestFakeKeyEvent(display, keycode, false, IntPtr.Zero);
            // The press and release are queued in Xlib until XFlush sends them; the 200 ms pause
            // gives the dialog time to act on one key before the next.
            XFlush(display);
            Thread.Sleep(200);
        }

        /// <summary>
        /// A depth-first search from the given window that returns the first window whose title
        /// matches exactly, or zero.
        /// </summary>
        static IntPtr FindWindow(IntPtr display, IntPtr window, string title)
        {
            IntPtr name;
            // XFetchName returns nonzero with a string that must be freed with XFree, and a window
            // without a name gives a null string.
            if (XFetchName(display, window, out name) != 0 && name != IntPtr.Zero)
            {
                bool match = Marshal.PtrToStringAnsi(name) == title;
                XFree(name);
                if (match)
                {
                    return window;
                }
            }

            IntPtr root, parent, children;
            uint count;
            // XQueryTree returns zero on failure, for example for a window that has gone; that
            // branch counts as no match.
            if (XQueryTree(display, window, out root, out parent, out children, out count) == 0)
            {
                return IntPtr.Zero;
            }
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // children is a C array of Window IDs, each pointer-sized on this platform, so
                    // element i is at offset i × IntPtr.Size.
                    IntPtr found = FindWindow(display, Marshal.ReadIntPtr(children, i * IntPtr.Size), title);
                    if (found != IntPtr.Zero)
                    {
                        return found;
                    }
                }
                return IntPtr.Zero;
            }
            finally
            {
                // The finally frees the child array on every return path, including an early
                // match; the null check covers a window with no children.
                if (children != IntPtr.Zero)
                {
                    XFree(children);
                }
            }
        }

        /// <summary>
        /// Xlib's Window and KeySym values are pointer-sized unsigned longs, so they are passed as
        /// IntPtr.
        /// </summary>
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
        [DllImport("libX11.so.6")] static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport("libX11.so.6")] static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
        /// <summary>
        /// KeyCode is a single byte in Xlib; PressKey widens it to uint for XTestFakeKeyEvent.
        /// </summary>
        [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        /// <summary>
        /// A zero delay makes the XTest extension send the fake event at once.
        /// </summary>
        [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, IntPtr delay);
    }
}
