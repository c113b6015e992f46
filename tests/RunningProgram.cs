using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Message boxes and dialogs share one display, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSharpInjection.Tests
{
    // A program of this project (the example host, the server stand-in) run under Mono as its own
    // process, fed on its standard input and read from its standard output.
    sealed class RunningProgram : IDisposable
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public RunningProgram(string exe, string arguments = "", string configHome = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            if (configHome != null) start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public static RunningProgram Example(string configHome = null)
        {
            return new RunningProgram("CSharpInjectionHost.exe", "", configHome);
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        // Waits until the output holds the text, pressing the key (xdotool's name) meanwhile.
        public void WaitFor(string text, string key = null)
        {
            PressUntil(() => Output.Contains(text), key, 60, "\"" + text + "\"");
        }

        // Gives a message box the time to show: meanwhile the program prints nothing.
        public void AssertHeld()
        {
            Thread.Sleep(3000);
            Assert.Equal("", Output);
        }

        // Closes the standard input and waits for the end; the example's results, one per request.
        public string[] Finish(string key = null)
        {
            process.StandardInput.Close();
            PressUntil(() => process.WaitForExit(0), key, 120, "the end");
            process.WaitForExit();
            return Output.Split(new[] { "EntryPoint returned 101" + Environment.NewLine }, StringSplitOptions.None)
                .Skip(1).Select(result => result.TrimEnd('\r', '\n')).ToArray();
        }

        void PressUntil(Func<bool> done, string key, int seconds, string awaited)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(waited.Elapsed.TotalSeconds < seconds, "waited in vain for " + awaited + " in:\n" + Output);
                Thread.Sleep(300);
                if (key != null) Process.Start("xdotool", "key " + key).WaitForExit();
            }
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }
}
