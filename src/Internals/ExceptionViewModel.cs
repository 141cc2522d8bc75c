/*
 * Turns an exception into pieces ready for display. The constructor splits the stack trace text on
 * CRLF, drops empty lines and parses each line into a StackTrace entry. The other properties read
 * straight through to the wrapped exception. The inner exception is wrapped on first access and
 * cached, so a chain is built one level per access. ToString writes the type, message, source and
 * parsed frames, then recurses into the inner wrapper, nesting the whole chain in one text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using QuadaRo.Windows.Properties;

namespace QuadaRo.Windows.Internals
{
    public class ExceptionViewModel
    {
        private readonly Exception _exception;
        private ExceptionViewModel _innerException;

        /// <summary>
        /// isInnerException is true only for wrappers made by the InnerException getter.
        /// </summary>
        public ExceptionViewModel(Exception exception, bool isInnerException = false)
        {
            _exception = exception;
            IsInnerException = isInnerException;
            CallStack = new List<StackTrace>();
            
            if (_exception.StackTrace != null) {
                var callStack = _exception.StackTrace.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                CallStack.AddRange(callStack.Select(s => new StackTrace(s)));
            }
        }

        public bool IsInnerException { get; private set; }

        public string Message
        {
            get { return _exception.Message; }
        }

        public string TypeName
        {
            get { return _exception.GetType().Name; }
        }

        public string Source
        {
            get { return _exception.Source; }
        }

        public MethodBase TargetSite
        {
            get { return _exception.TargetSite; }
        }

        public IDictionary Data
        {
            get { return _exception.Data; }
        }

        public bool HasInnerException
        {
            get { return _exception.InnerException != null; }
        }

        public ExceptionViewModel InnerException
        {
            get
            {
                // The inner exception is wrapped once and then reused; the property stays null
                // when the exception has no inner exception.
                if (_exception.InnerException != null && _innerException == null)
                {
                    _innerException = new ExceptionViewModel(_exception.InnerException, true);
                }

                return _innerException;
            }
        }

        public List<StackTrace> CallStack { get; private set; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine(Strings.Format("Exception Type: {0}", TypeName));
            sb.AppendLine(Strings.Format("Message: {0}", Message));
            sb.AppendLine(Strings.Format("Source: {0}", Source));
            sb.AppendLine(Strings.Format("Stack Trace:"));

            foreach (var line in CallStack)
            {
                sb.AppendLine(Strings.Format("\t{0}", line));
            }

            if (InnerException != null)
            {
                // Formatting the inner wrapper calls its ToString, so each deeper level is
                // appended in turn.
                sb.AppendLine(Strings.Format("\nInnerException: {0}", InnerException));
            }

            return sb.ToString();
        }
    }

    public class StackTrace
    {
        public StackTrace(string stackTraceLine)
        {
            var atNdx = stackTraceLine.IndexOf(" at ");
            var inNdx = stackTraceLine.IndexOf(" in ");

            // A line without " at " is kept whole as MethodName, and the other fields stay null.
            if (atNdx == -1)
            {
                MethodName = stackTraceLine;
                return;
            }

            // Skips past " at " to the start of the method text.
            atNdx += 4;

            // Without " in " there is no file information, so Path and LineNum stay null and
            // ToString leaves them out.
            if (inNdx == -1)
            {
                FullMethodName = stackTraceLine.Substring(atNdx);
                MethodName = GetMethodName(FullMethodName);
                return;
            }

            FullMethodName = stackTraceLine.Substring(atNdx, inNdx - atNdx);
            MethodName = GetMethodName(FullMethodName);

            atNdx = inNdx + 4;
            inNdx = stackTraceLine.LastIndexOf(":");

            Path = stackTraceLine.Substring(atNdx, inNdx - atNdx);

            atNdx = stackTraceLine.LastIndexOf(" ");

            LineNum = stackTraceLine.Substring(atNdx);
        }

        public bool HasPath { get { return !string.IsNullOrEmpty(Path); } }
        public bool HasLineNum { get { return !string.IsNullOrEmpty(LineNum); } }

        public string FullMethodName { get; private set; }
        public string MethodName { get; private set; }
        public string Path { get; private set; }
        public string LineNum { get; private set; }

        private static string GetMethodName(string fullMethodName)
        {
            // Keeps the last two dot-separated segments, the type and the method: "Ns.Type.Run()"
            // gives "Type.Run()". With only one dot, as in "Type.Run()", only "Run()" remains.
            var ndx = fullMethodName.LastIndexOf(".");

            if (ndx == -1)
                return fullMethodName;

            var nextNdx = fullMethodName.LastIndexOf(".", ndx - 1);

            if (nextNdx != -1)
            {
                return fullMethodName.Substring(nextNdx + 1);
            }

            return fullMethodName.Substring(ndx + 1);
        }

        public override string ToString()
        {
            return Strings.Format(" at {0}{1}{2}{3}{4}", FullMethodName, HasPath ? " in " : string.Empty,
                HasPath ? Path : string.Empty, HasLineNum ? ": line" : string.Empty, HasLineNum ? LineNum : string.Empty);
        }
    }
}
