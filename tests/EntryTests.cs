/*
 * Checks how the injection entry answers requests that need no instrument server and no
 * certificates. Most tests start the example host as a process, type one request per line and
 * compare the results that Finish cuts from its output, one per request and in order. One test
 * calls Program.Call inside this process instead.
 */
using System;
using System.IO.Pipes;
using Xunit;

namespace CSharpInjection.Tests
{
    // The requests that need neither the instrument server nor certificates, each typed into the
    // example as its users do.
    public class EntryTests
    {
        /// <summary>
        /// Finish closes standard input, so the example ends after the last line; if an assertion
        /// throws first, Dispose kills the process.
        /// </summary>
        static string[] Run(params string[] lines)
        {
            using (RunningProgram example = RunningProgram.Example())
            {
                example.Send(lines);
                return example.Finish();
            }
        }

        [Fact]
        public void BlankTravelsAsAnEmptyFieldAndAnEmptyResultAsBlank()
        {
            // "<blank>" reaches the entry as an empty argument, which leaves two spaces after
            // "argument:". An empty result comes back printed as "<blank>".
            string[] results = Run("TestCallReturnAndPass_SCAuth_CS|7|<blank>", "GetIACinstrument_Data|7|3|0");

            Assert.Contains("Modified argument:  as modified by SCInterrogate", results[0]);
            Assert.Equal("<blank>", results[1]);
        }

        [Fact]
        public void ResultIsDroppedWhenNoCallerWaits()
        {
            string key = Guid.NewGuid().ToString("N");
            string result;

            // With waitForResult false, Call makes no semaphore and returns as soon as EntryPoint
            // does, and EntryPoint still gives 101.
            Assert.Equal(101, CSharpInjectionHost.Program.Call(key, new[] { "TestCallReturnAndPass_SCAuth_CS", "1", "x" }, false, out result));
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "ManagedResultPipe_" + key, PipeDirection.In))
            {
                // No pipe under this key appears within two seconds, so nothing was sent back for
                // it.
                Assert.Throws<TimeoutException>(() => pipe.Connect(2000));
            }
        }

        [Fact]
        public void UnknownOrMissingRequestNameIsAnError()
        {
            // The empty line splits into one empty field, so it has no request name and gets the
            // same error as the unknown name.
            string[] results = Run("NoSuchRequest|1|2", "");

            Assert.All(results, result => Assert.Equal("err:Problem with non-existent request passed to the injection method.", result));
        }

        [Fact]
        public void ModelTestCallCountsAndHoldsOnTheFirstCall()
        {
            using (RunningProgram example = RunningProgram.Example())
            {
                example.Send("TestCallReturnAndPass_ICModel_CS|0|0|0|hi");
                // For three seconds a message box holds the first call and nothing is printed;
                // WaitFor then presses Return until the count of 1 shows.
                example.AssertHeld();
                example.WaitFor("Num IAC calls: 1", "Return");
                example.Send("TestCallReturnAndPass_ICModel_CS|0|0|0");
                string[] results = example.Finish();

                // The count reaches 2 because the calls share one example process. The second
                // request has no message field, so it gets "[--NO MESSAGE PASSED--]".
                Assert.Contains("Modified argument: hi as modified by Iac [x1]", results[0]);
                Assert.Equal("  Result: [--NO MESSAGE PASSED--] as modified by Iac [x2]\n  Modified argument: [--NO MESSAGE PASSED--] as modified by Iac [x2]\n  Num IAC calls: 2", results[1]);
            }
        }

        [Fact]
        public void InstrumentDataWithoutServer()
        {
            string[] results = Run("GetIACinstrument_Data|0|1|0", "GetIACinstrument_Data|0|4|0", "GetIACinstrument_Data|6|9|0",
                                   "GetIACinstrument_Data|7|9|0", "GetIACinstrument_Data|0|10|0");

            // The last request shows that the field after the name's first number is the call
            // type: 10 is out of range.
            Assert.Equal(new[] { "1.2.1", "Instrument1", "Instrument6", "<blank>", "err:GetIACinstrument_Data 'CallType' out of range" }, results);
        }

        [Fact]
        public void MissingOrBadArgumentsAreErrors()
        {
            string[] results = Run("TestCallReturnAndPass_ICModel_CS|1|2", "GetIACinstrument_Data|1|x|0",
                                   "TestCallReturnAndPass_SCAuth_CS|1", "TestCallReturnAndPass_SCAuth_CS|x|hello");

            // Too few fields and a field that is not a number both give the argument-number error
            // of the request's group.
            Assert.Equal(new[] {
                "err:Problem with IacCommModel argument number passed to the injection method.",
                "err:Problem with IacCommModel argument number passed to the injection method.",
                "err:Problem with SmartCard argument number passed to the injection method.",
                "err:Problem with SmartCard argument number passed to the injection method." }, results);
        }

        [Fact]
        public void SmartCardTestCallAddsOne()
        {
            string[] results = Run("TestCallReturnAndPass_SCAuth_CS|41|hello");

            // 41 comes back as 42.
            Assert.Equal("Result: hello as modified by SCInterrogate\n\n  Modified value (original+1): 42\n  Modified argument: hello as modified by SCInterrogate", results[0]);
        }
    }
}
