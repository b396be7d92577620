/*
 * Runs the script files named on the command line as one batch and prints each script's result.
 * Engine output goes to an in-memory writer, and each script's output is copied from it when the
 * engine raises ScriptDone. The main thread waits on an event that a PropertyChanged handler sets
 * once TestRunning turns false. After that it prints each script's name, passed or failed, and its
 * trimmed output.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PythonEngine;

namespace Example
{
    /// <summary>
    /// Runs the script files named on the command line as one batch and prints each one's result.
    /// </summary>
    public static class Program
    {
        public static void Main(String[] args)
        {
            var writer = new MemoryTextBoxStreamWriter();
            PythonEngine.PythonEngine.OutputTextWriterRedirect = writer;
            PythonEngine.PythonEngine.OutputRedirect = writer.Stream;
            var engine = new PythonEngine.PythonEngine();

            var scripts = args.Select(path => new FileSystemScript
            {
                TestFileName = path,
                TestScript = File.ReadAllText(path)
            }).ToList();

            engine.ScriptDone += (source, script) =>
            {
                // Only ScriptDone marks a script as passed. The tests show that a raising script
                // gets no ScriptDone, so it keeps the cleared result and prints as failed.
                script.LastSummary = PythonEngine.PythonEngine.GetOutputText();
                script.LastResultSucceeded = true;
            };
            // The event is created and hooked before RunScripts so that a batch which finishes
            // quickly is still caught.
            var finished = new ManualResetEvent(false);
            engine.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "TestRunning" && !engine.TestRunning) finished.Set();
            };

            engine.RunScripts(scripts);
            // There is no timeout, so this call blocks until the engine reports that it is no
            // longer running.
            finished.WaitOne();

            foreach (var script in scripts)
            {
                Console.WriteLine("{0}: {1} {2}", script.TestFileName,
                    script.LastResultSucceeded ? "passed" : "failed",
                    (script.LastSummary ?? String.Empty).TrimEnd());
            }
        }
    }
}
