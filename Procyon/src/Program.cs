/*
 * Starts the game in a window, runs its message and frame loop, and handles any crash. RunGame
 * creates the window and game, applies the graphics settings once and stores window resizes. On
 * each loop pass where message pumping returns false, it measures the elapsed time, then updates
 * and renders. Its finally block releases the game, window and thread pool even after an
 * exception. Main runs this unguarded under a debugger. Otherwise it catches any exception and
 * either reports an unsupported GPU, or writes a log, offers to send an error report and ends the
 * process.
 */
using Procyon;
using Procyon.TaskDialog;
using RenmeFen;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace Procyon
{
    static class Program
    {
        const int SendReportButtonId = 100;
        const int DontSendButtonId = 101;

        static void RunGame()
        {
            Window window = null;
            ProcyonGame game = null;

            try
            {
                window = new Window("ProcyonWindow", "Procyon", 30, 30, 1280, 720);
                game = new ProcyonGame(window);

                // Applies the loaded graphics settings once, before the first frame.
                DallaLio.ProcyonContext.UpdateGraphicsSettings();

                window.OnResize += () =>
                {
                    // A minimized window's client size is not stored as the window size.
                    if (window.IsMinimized) return;
                    game.OnWindowResize(window.ClientWidth, window.ClientHeight);
                };

                Stopwatch stopwatch = new Stopwatch();
                double last = 0.0;
                stopwatch.Start();

                while (true)
                {
                    // A frame runs only when pumping returns false. Closed is checked there, so
                    // the loop ends on the first such pass after the window has closed.
                    if (!window.PumpMessages())
                    {
                        if (window.Closed)
                        {
                            break;
                        }

                        // Wall time in seconds since the previous frame; the first frame counts
                        // from the stopwatch start.
                        var now = stopwatch.Elapsed.TotalSeconds;
                        var dt = (float)(now - last);
                        last = now;

                        game.Update(dt);
                        game.Render();
                    }
                }

                // Nulling after disposal keeps the finally block from disposing the game a second
                // time.
                game.Dispose();
                game = null;
            }
            finally
            {
                if (game != null)
                {
                    game.Dispose();
                }

                if (window != null)
                {
                    window.Close();
                }

                if (DallaLio.ProcyonContext.ThreadPool != null)
                {
                    DallaLio.ProcyonContext.ThreadPool.Dispose();
                }
            }
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Under a debugger, exceptions are left uncaught so they break into it.
            if (Debugger.IsAttached)
            {
                RunGame();
                return;
            }

            using (new EnableThemingInScope(true))
            {
                try
                {
                    RunGame();
                }
                catch (Exception exception)
                {
                    // An unsupported graphics card gets a plain message and a normal return, with
                    // no log and no report.
                    if (exception is RenmeFen.Graphics.GraphicsCapsException)
                    {
                        MessageBox.Show(string.Format("Sorry, your graphics card is not supported.\nDetails: {0}", exception.Message), "Unsupported GPU", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    Cursor.Show();

                    // The log goes in two nested folders under local application data, each
                    // created when missing.
                    var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorreNia");
                    if (!Directory.Exists(logPath))
                    {
                        Directory.CreateDirectory(logPath);
                    }

                    logPath = Path.Combine(logPath, "Procyon");

                    if (!Directory.Exists(logPath))
                    {
                        Directory.CreateDirectory(logPath);
                    }

                    logPath = Path.Combine(logPath, "ExceptionLog.txt");

                    string caption = "Unexpected error";
                    string data = exception.ToString();
                    // A fixed source-directory prefix is removed from the file paths in the trace
                    // before it is logged and shown.
                    data = data.Replace("D:\\programming\\source\\Procyon\\", "");

                    // FileMode.Create truncates any earlier log, so the file holds only the latest
                    // crash.
                    using (var stream = new StreamWriter(File.Open(logPath, FileMode.Create, FileAccess.Write, FileShare.Read)))
                    {
                        stream.WriteLine(data);
                        stream.WriteLine("----------------------------");
                        stream.WriteLine("");
                        stream.WriteLine("");
                        stream.WriteLine("");
                    }

                    bool sendReport = false;

                    // Uses the command-link dialog where the OS supports it, with the trace in an
                    // expandable section; otherwise a Yes/No message box asks the same question.
                    if (TaskDialog.TaskDialog.IsAvailableOnThisOS)
                    {
                        var td = new TaskDialog.TaskDialog();
                        td.WindowTitle = "Procyon Error";
                        td.MainInstruction = "An unexpected error occurred in Procyon.";
                        td.Content = "Crashing's no fun; sending an error report will help us keep you playing.";
                        td.ExpandedInformation = data;
                        td.Buttons = new[] {
                            new TaskDialogButton(SendReportButtonId, "Send an error report to LorreNia\nThis will give us the chance to find and fix this issue in future versions."), 
                            new TaskDialogButton(DontSendButtonId, "Don't Send\nAllow this crash to live another day.") 
                        };
                        td.ExpandFooterArea = true;
                        td.UseCommandLinks = true;
                        td.MainIcon = TaskDialogIcon.Error;
                        int result = td.Show();

                        // Any result other than the send button means no report is sent.
                        sendReport = (result == SendReportButtonId);
                    }
                    else
                    {
                        string message = "Sadly, we crashed.\nDo you wish to send an error report to LorreNia?";
                        sendReport = MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes;
                    }

                    if (sendReport)
                    {
                        // The report carries the file version of the running executable along with
                        // the logged text.
                        string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString();

                        // A failed report is ignored, so crash handling still reaches the end.
                        try
                        {
                            TracRequest request = new TracRequest(null);

                            request.Version = version;
                            request.ExceptionData = data;

                            request.Run();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Ends the process at once after any crash other than an unsupported GPU,
                    // whether or not a report was sent.
                    Process.GetCurrentProcess().Kill();
                }
            }
        }
    }
}
