/*
 * Tests the exception report and stack-line parsing through ExceptionViewModel and StackTrace. A
 * test exception whose StackTrace returns fixed text makes the expected output exact.
 */
using System;
using QuadaRo.Windows.Internals;
using Xunit;

namespace QuadaRo.Windows.Tests
{
    public class ExceptionViewModelTests
    {
        /// <summary>
        /// Gives the stack trace in the form that .NET Framework writes, with "\r\n" breaks.
        /// </summary>
        private class FrameworkException : Exception
        {
            /// <summary>
            /// Returned as is by the StackTrace override, because an exception that is never thrown
            /// has no stack trace of its own.
            /// </summary>
            private readonly string _stackTrace;

            public FrameworkException(string message, string stackTrace, Exception innerException = null)
                : base(message, innerException)
            {
                _stackTrace = stackTrace;
            }

            public override string StackTrace
            {
                get { return _stackTrace; }
            }
        }

        [Fact]
        public void ReportHoldsTheExceptionAndItsInnerException()
        {
            var inner = new FrameworkException("Inner failure", "   at Lib.Store.Read()");
            var outer = new FrameworkException("Outer failure",
                "   at App.Main.Run() in C:\\src\\Main.cs:line 42\r\n   at App.Main.Start()", inner);

            // The report covers the whole chain: the outer exception's type, message and frames,
            // then the inner exception after "InnerException: ".
            var report = new ExceptionViewModel(outer).ToString();

            Assert.Contains("Exception Type: FrameworkException", report);
            Assert.Contains("Message: Outer failure", report);
            Assert.Contains("Message: Inner failure", report);
            // Each frame is expected after a tab as "\t at ...", with the line number set off from
            // the path by ": ".
            Assert.Contains("\t at App.Main.Run() in C:\\src\\Main.cs: line 42", report);
            Assert.Contains("\t at App.Main.Start()", report);
            Assert.Contains("InnerException: Exception Type: FrameworkException", report);
            Assert.Contains("\t at Lib.Store.Read()", report);
        }

        [Fact]
        public void StackTraceLineIsSplitIntoItsParts()
        {
            var full = new StackTrace("   at App.Main.Run() in C:\\src\\Main.cs:line 42");
            Assert.Equal("App.Main.Run()", full.FullMethodName);
            Assert.Equal("Main.Run()", full.MethodName);
            Assert.Equal("C:\\src\\Main.cs", full.Path);
            // LineNum keeps the space that follows "line", so the value is " 42", not "42".
            Assert.Equal(" 42", full.LineNum);

            var noPath = new StackTrace("   at Store.Read()");
            Assert.Equal("Store.Read()", noPath.FullMethodName);
            Assert.Equal("Read()", noPath.MethodName);
            // A frame with no " in " part has neither a path nor a line number.
            Assert.False(noPath.HasPath);
            Assert.False(noPath.HasLineNum);

            // A line that does not start with "at" keeps its whole text as MethodName and has no
            // FullMethodName.
            var noAt = new StackTrace("--- End of stack trace ---");
            Assert.Equal("--- End of stack trace ---", noAt.MethodName);
            Assert.Null(noAt.FullMethodName);
        }
    }
}
