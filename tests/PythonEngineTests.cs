/*
 * Drives PythonEngine through its public events and checks the order of events, the thread they
 * run on, the captured output, error dialogs, cycling and variable passing. Each test starts a run
 * through RunAndWait. That helper subscribes to PropertyChanged before starting the run and waits
 * for TestRunning to be false and an optional condition to hold. CloseMessageBox finds the
 * engine's error dialog, reads its message and closes it so the run can finish.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Example;
using Xunit;

namespace PythonEngine.Tests
{
    /// <summary>
    /// Drives PythonEngine as a caller does. OutputRedirect is static, so these tests share one
    /// writer and stay in one class, which xunit runs one test at a time.
    /// </summary>
    public class PythonEngineTests
    {
        /// <summary>
        /// This bounds every wait in RunAndWait and CloseMessageBox, so a hung engine fails the
        /// test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The static constructor runs once before the first test, so every engine created here
        /// writes to the same in-memory writer.
        /// </summary>
        static PythonEngineTests()
        {
            var writer = new MemoryTextBoxStreamWriter();
            PythonEngine.OutputTextWriterRedirect = writer;
            PythonEngine.OutputRedirect = writer.Stream;
        }

        private static FileSystemScript Script(String name, String text)
        {
            return new FileSystemScript { TestFileName = name, TestScript = text };
        }

        /// <summary>
        /// Starts a run and waits until TestRunning falls back to false with finished true.
        /// </summary>
        private static void RunAndWait(PythonEngine engine, Action run, Func<Boolean> finished = null)
        {
            var idle = new ManualResetEvent(false);
            engine.PropertyChanged += (sender, e) =>
            {
                // This handler runs on any property change, not only on TestRunning. The finished
                // condition lets a caller skip idle moments that come too early, such as those
                // between cycle passes.
                if (!engine.TestRunning && (finished == null || finished())) idle.Set();
            };
            run();
            Assert.True(idle.WaitOne(timeout));
        }

        /// <summary>
        /// Waits for the engine's MessageBox, closes it and returns its message.
        /// </summary>
        private static String CloseMessageBox()
        {
            var deadline = DateTime.Now + timeout;
            // Polls every 50 ms until a form opens and fails once the deadline passes.
            while (Application.OpenForms.Count == 0)
            {
                Assert.True(DateTime.Now < deadline, "no MessageBox was shown");
                Thread.Sleep(50);
            }
            var box = Application.OpenForms[0];
            // Reads the non-public instance field msgbox_text by reflection, because the dialog's
            // message is not exposed through a public member.
            var text = (String)box.GetType()
                .GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(box);
            // Close is invoked on the form's own thread. RunAndWait begins waiting for idle only
            // after the run action returns, and here that includes closing the box.
            box.Invoke(new Action(box.Close));
            return text;
        }

        [Fact]
        public void RunScriptRaisesStartAndDoneOnAnStaThreadWithOnlyItsOwnOutput()
        {
            var engine = new PythonEngine();
            var log = new List<String>();
            var testThread = Environment.CurrentManagedThreadId;
            // Each start entry records TestRunning, whether the handler ran off the test thread,
            // and the apartment state. The expected values are "True True STA".
            engine.ScriptStart += (source, script) => log.Add(String.Format("start {0} {1} {2} {3}",
                script.TestFileName, engine.TestRunning,
                Environment.CurrentManagedThreadId != testThread,
                Thread.CurrentThread.GetApartmentState()));
            engine.ScriptDone += (source, script) =>
                log.Add("done " + script.TestFileName + " " + PythonEngine.GetOutputText());

            RunAndWait(engine, () => engine.RunScript(Script("one", "print('one')")));
            RunAndWait(engine, () => engine.RunScript(Script("two", "print('two')")));
            RunAndWait(engine, () => engine.RunScript(Script("empty", "")));

            // The empty script logs "done empty " with no output, which shows that output from
            // earlier scripts is cleared before each run.
            Assert.Equal(new[]
            {
                "start one True True STA", "done one one\n",
                "start two True True STA", "done two two\n",
                "start empty True True STA", "done empty ",
            }, log);
            Assert.False(engine.TestRunning);
        }

        [Fact]
        public void RunScriptThatRaisesShowsThePythonMessageAndRaisesNoScriptDone()
        {
            var engine = new PythonEngine();
            var done = false;
            engine.ScriptDone += (source, script) => done = true;
            String message = null;

            RunAndWait(engine, () =>
            {
                // A raising script shows a dialog with the Python traceback instead of raising
                // ScriptDone.
                engine.RunScript(Script("bad", "1/0"));
                message = CloseMessageBox();
            });

            Assert.StartsWith("Traceback", message);
            Assert.Contains("ZeroDivisionError", message);
            Assert.False(done);
            Assert.False(engine.TestRunning);
        }

        [Fact]
        public void RunScriptsClearsResultsFirstThenRunsInOrderInOneScope()
        {
            var engine = new PythonEngine();
            var scripts = new[] { Script("set", "x = 1"), Script("read", "print(x + 1)") };
            // Both results are preset to true, so the False False in the start entries proves
            // RunScripts cleared them before the first script began.
            foreach (var script in scripts) script.LastResultSucceeded = true;
            var log = new List<String>();
            engine.ScriptStart += (source, script) => log.Add(String.Format("start {0} {1} {2}",
                script.TestFileName, scripts[0].LastResultSucceeded, scripts[1].LastResultSucceeded));
            engine.ScriptDone += (source, script) =>
                log.Add("done " + script.TestFileName + " " + PythonEngine.GetOutputText());

            RunAndWait(engine, () => engine.RunScripts(scripts));

            // "read" prints 2, so x from "set" is visible to it and both scripts share one scope.
            Assert.Equal(new[]
            {
                "start set False False", "done set ", "start read False False", "done read 2\n",
            }, log);
        }

        [Fact]
        public void RunScriptsShowsARaisingScriptsMessageAndGoesOnWithTheNext()
        {
            var engine = new PythonEngine();
            var log = new List<String>();
            engine.ScriptDone += (source, script) =>
                log.Add(script.TestFileName + " " + PythonEngine.GetOutputText());
            String message = null;

            RunAndWait(engine, () =>
            {
                engine.RunScripts(new[] { Script("bad", "1/0"), Script("good", "print('after')") });
                message = CloseMessageBox();
            });

            Assert.Contains("ZeroDivisionError", message);
            // Only "good" appears here: the raising script produced a dialog but no ScriptDone,
            // and the batch went on to the next script.
            Assert.Equal(new[] { "good after\n" }, log);
        }

        [Fact]
        public void CycleRepeatsTheBatchUntilStopWhichClearsBothFlags()
        {
            var engine = new PythonEngine();
            var ran = new List<String>();
            engine.ScriptDone += (source, script) =>
            {
                ran.Add(script.TestFileName);
                // Stops from the fifth ScriptDone, so two full passes and then "a" run: a, b, a,
                // b, a.
                if (ran.Count == 5) engine.Stop();
            };
            var scripts = new[] { Script("a", "pass"), Script("b", "pass") };

            // Cycle is set before the run. The condition makes the wait ignore idle moments before
            // five scripts have finished.
            engine.Cycle();
            RunAndWait(engine, () => engine.RunScripts(scripts), () => ran.Count >= 5);
            Assert.Equal(new[] { "a", "b", "a", "b", "a" }, ran);

            // A cycle flag left set would start another pass after TestRunning falls.
            RunAndWait(engine, () => engine.RunScripts(scripts));
            // Gives a leftover cycle flag time to start an extra pass. The assertion then expects
            // exactly one more "a, b".
            Thread.Sleep(1000);
            engine.Stop();
            Assert.Equal(new[] { "a", "b", "a", "b", "a", "a", "b" }, ran);
        }

        [Fact]
        public void VariablesPassInAndOutUntilResetVariables()
        {
            var engine = new PythonEngine();
            engine.AddVariable("x", 21);

            RunAndWait(engine, () => engine.RunScript(Script("double", "y = x * 2")));

            // x passed in as 21 produces y of 42. An unknown name returns the given default, -1.
            Assert.Equal(42, engine.GetVariable("y", -1));
            Assert.Equal(-1, engine.GetVariable("undefined", -1));
            engine.ResetVariables();
            // After ResetVariables, both the passed-in x and the script-made y return the default.
            Assert.Equal(-1, engine.GetVariable("x", -1));
            Assert.Equal(-1, engine.GetVariable("y", -1));
        }
    }
}
