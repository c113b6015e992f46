// Does the native host's part and no more: loads the library, calls its entry point the way CLR
// hosting does (private static int EntryPoint(string)) and receives each result through the
// handshake that InjectionEntry describes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;

namespace CSharpInjectionHost
{
    public static class Program
    {
        static readonly MethodInfo entryPoint = Assembly
            .LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSharpInjection.dll"))
            .GetType("CSharpInjectionEntryNS.InjectionEntry")
            .GetMethod("EntryPoint", BindingFlags.NonPublic | BindingFlags.Static);

        // One request a line, its fields separated by '|'.
        static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string result;
                int returned = Call(Guid.NewGuid().ToString("N"), line.Split('|'), true, out result);
                Console.WriteLine("EntryPoint returned " + returned);
                Console.WriteLine(result);
            }
        }

        // Sends the fields under the key; the result comes back only when the caller waits for it.
        public static int Call(string key, string[] fields, bool waitForResult, out string result)
        {
            result = null;
            Semaphore waiting = waitForResult ? new Semaphore(0, 1, "sendManagedResult_" + key) : null;
            int returned = (int)entryPoint.Invoke(null, new object[] { key + "\n" + string.Join("\n", fields) });
            if (waiting == null) return returned;

            using (waiting)
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "ManagedResultPipe_" + key, PipeDirection.In))
            {
                // The worker may have released and dropped its mutex before it is looked for, so
                // the pipe's appearance ends the wait as well.
                while (!pipe.IsConnected)
                {
                    Mutex hold;
                    if (Mutex.TryOpenExisting("managedResultHold_" + key, out hold))
                    {
                        using (hold)
                        {
                            hold.WaitOne();
                            hold.ReleaseMutex();
                        }
                        pipe.Connect();
                    }
                    else
                    {
                        try { pipe.Connect(10); }
                        catch (TimeoutException) { }
                    }
                }
                using (StreamReader reader = new StreamReader(pipe))
                {
                    result = reader.ReadToEnd();
                }
            }
            return returned;
        }
    }
}
