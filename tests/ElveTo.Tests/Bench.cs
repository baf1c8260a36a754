using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ElveTo.Tests
{
    /// <summary>
    /// The device stand-in of stubs/bench, started for one test; disposing it closes its standard
    /// input, which stops it and removes its port.
    /// </summary>
    sealed class Device : IDisposable
    {
        public const string Port = "/dev/ttyUSB0";
        private readonly Process process;

        public Device(string id, string outFile, string flags = "")
        {
            process = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{Environment.GetEnvironmentVariable("BENCH_DEVICE")}\" {id} \"{outFile}\" {flags}")
            { UseShellExecute = false, RedirectStandardInput = true });
            Bench.WaitFor(() => File.Exists(Port));
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            process.WaitForExit();
        }
    }

    static class Bench
    {
        /// <summary>
        /// Pumps the window's messages, and so its timer, until the condition holds or time runs out.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static string Text(Form form, string control) => form.Controls[control].Text;

        /// <summary>
        /// Clicks a button that opens a modal dialog, which calls of xdotool answer from another
        /// thread, one after the other; a call that waits for a window gives up after 20 seconds.
        /// </summary>
        public static void Click(Form form, string button, params string[] xdotool)
        {
            var answer = new Thread(() =>
            {
                foreach (string call in xdotool) Process.Start("timeout", "20 xdotool " + call).WaitForExit();
            });
            answer.Start();
            ((Button)form.Controls[button]).PerformClick();
            answer.Join();
        }

        /// <summary>
        /// Clicks Select firmware and types the file's path into the Open dialog.
        /// </summary>
        public static void Select(Form form, string path) =>
            Click(form, "btnFindFirmware",
            "search --sync --name ^Open$ sleep 0.5", $"type --delay 20 \"{path}\"", "key Return");

        /// <summary>
        /// Clicks Upload where a message box is awaited: once its OK button shows, the box's text
        /// is copied with Ctrl+C and the box closed with Return; the text is read from the clipboard.
        /// </summary>
        public static string UploadToMessageBox(Form form)
        {
            Clipboard.Clear();
            Click(form, "uploadFirmwareBtn", "search --sync --name ^OK$ sleep 0.2", "key ctrl+c", "key Return");
            return Clipboard.GetText();
        }
    }
}
