/*
 * Wraps one IronPython engine and a single shared variable scope, runs FileSystemScript texts on
 * new background threads, and reports progress through ScriptStart, ScriptDone and the TestRunning
 * property. The engine's normal and error output go to the static OutputRedirect stream, which is
 * read when the engine is built, so it needs its value before construction.
 * OutputTextWriterRedirect is cleared at the start of every run, so it must be set before any
 * script runs. Variables persist across scripts until ResetVariables replaces the scope. Script
 * errors become PythonScriptException and are shown in a message box instead of being rethrown to
 * callers.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Scripting.Hosting;
using IronPython.Hosting;
using Microsoft.Scripting;
using System.Threading;
using System.Windows.Forms;

namespace PythonEngine
{
    /// <summary>
    /// Abstract text sink whose accumulated text can be read or cleared through the static helpers
    /// below.
    /// </summary>
    public abstract class TextBoxStreamWriter : TextWriter
    {
        public abstract String GetText();
        public abstract String ClearText();
    }

    public class PythonEngine : INotifyPropertyChanged
    {
        private ScriptScope scope;
        private ScriptEngine engine;

        public static Stream OutputRedirect;
        public static TextBoxStreamWriter  OutputTextWriterRedirect;

        public delegate void ScriptActivityEventHandler(PythonEngine source, FileSystemScript test);

        public event ScriptActivityEventHandler ScriptDone;
        public event ScriptActivityEventHandler ScriptStart;

        private Boolean testRunning;

        private Boolean cycle;
        private Boolean stop;

        public Boolean TestRunning
        {
            get { return testRunning; }
            set
            {
                testRunning = value;
                NotifyPropertyChanged("TestRunning");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public void ResetVariables()
        {
            // Replaces the scope rather than clearing it, so every variable from AddVariable or
            // from earlier scripts is dropped while the engine itself is kept.
            scope = engine.CreateScope();
        }

        private void CreateScriptRuntime()
        {
            engine = Python.CreateEngine();
            engine.Runtime.IO.RedirectToConsole();
            // Normal and error output share the same stream and are encoded as ASCII.
            engine.Runtime.IO.SetOutput(OutputRedirect, System.Text.Encoding.ASCII);
            engine.Runtime.IO.SetErrorOutput(OutputRedirect, System.Text.Encoding.ASCII);
            ResetVariables();
        }

        public PythonEngine()
        {
            CreateScriptRuntime();
            TestRunning = false;
        }

        public void RunScripts(IEnumerable<FileSystemScript> tests)
        {
            // Returns at once; the tests run on the new thread, so callers learn of progress only
            // through the events and TestRunning.
            var thread = new Thread(RunMultipleTests);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(tests);
        }

        public void RunScript(FileSystemScript code)
        {
            var thread = new Thread(ThreadFunc);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(code);
        }

        public void Cycle()
        {
            // Makes RunMultipleTests repeat the whole list after each pass; only Stop clears it
            // again.
            cycle = true;
        }

        public void Stop()
        {
            // Checked only after a test finishes, so a running script is never interrupted.
            // RunScript ignores this flag, so a Stop issued during a single run stays set and ends
            // the next batch after its first test.
            stop = true;
        }

        private void RunMultipleTests(object obj)
        {
            if (obj == null) throw new ArgumentNullException("obj");

            var tests = obj as IEnumerable<FileSystemScript>;
            if (tests == null) return;

            // Materialises the sequence once so every cycle runs the same tests in the same order.
            var testsList = tests.ToList();

            // Success flags are cleared only once, before the first pass, not at the start of each
            // cycle.
            testsList.ForEach(t=>t.LastResultSucceeded=false);
            do
            {
                TestRunning = true;
                try
                {
                    foreach (var test in testsList)
                    {
                        try
                        {
                            RunTest(test);
                        }
                        catch (PythonScriptException pyex)
                        {
                            // A failing script does not end the batch; once the box is dismissed
                            // the next test runs.
                            MessageBox.Show(pyex.PythonMessage);
                        }

                        if (stop)
                        {
                            // Both flags are reset so the next RunScripts call starts with neither
                            // stop nor cycle set; TestRunning is still cleared by the finally
                            // block.
                            stop = false;
                            cycle = false;
                            return;
                        }
                    }
                }
                finally
                {
                    TestRunning = false;
                }
                // Runs after every completed pass, but is skipped when Stop ends the run, because
                // the return leaves the method first.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            } while (cycle);
        }

        private void ThreadFunc(object obj)
        {
            TestRunning = true;
            try
            {
                try
                {
                    RunTest(obj);
                }
                catch (PythonScriptException pyex)
                {
                    MessageBox.Show(pyex.PythonMessage);
                }
            }
            finally
            {
                TestRunning = false;
            }
        }

        private void RunTest(object obj)
        {
            if (obj == null) throw new ArgumentNullException("obj");

            var test = obj as FileSystemScript;
            if (test == null) return;

            // Output is cleared per script, so GetOutputText holds only the text of the current or
            // most recent script.
            ClearOutputText();

            if (ScriptStart != null) ScriptStart(this, test);
            // A null or empty script still raises both ScriptStart and ScriptDone, with nothing
            // executed.
            if (!string.IsNullOrEmpty(test.TestScript))
            {
                // Statements kind lets the text hold any sequence of Python statements; it runs in
                // the shared scope, so names it defines stay visible to later scripts.
                var scriptSource = engine.CreateScriptSourceFromString(
                        test.TestScript, SourceCodeKind.Statements);
                try
                {
                    scriptSource.Execute(scope);
                }
                catch(Exception ex)
                {
                    // FormatException turns the engine exception into Python-style error text
                    // stored in PythonMessage; ScriptDone is not raised when the script fails.
                    var operations = engine.GetService<ExceptionOperations>();
                    throw new PythonScriptException()
                    {
                        PythonMessage = operations.FormatException(ex)
                    };
                }
            }

            if (ScriptDone != null) ScriptDone(this, test);
        }

        public void AddVariable(String name, Object obj)
        {
            scope.SetVariable(name, obj);
        }

        /// <summary>
        /// Returns the value stored under name, converted to T, or defaultValue when the scope has
        /// no such name; the result is typed Object, so callers cast it back.
        /// </summary>
        public Object GetVariable<T>(String name, T defaultValue)
        {
            T value;
            return scope.TryGetVariable(name, out value) ? value : defaultValue;
        }

        public static String GetOutputText()
        {
            return OutputTextWriterRedirect.GetText();
        }

        public static void ClearOutputText()
        {
            OutputTextWriterRedirect.ClearText();
        }
    }

    public class PythonScriptException : Exception
    {
        /// <summary>
        /// Holds the formatted Python error text; the base Message is left at its default.
        /// </summary>
        public String PythonMessage;
    }
}
