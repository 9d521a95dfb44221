/*
 * Immutable record of one exception together with its context: the sender object, whether the
 * process is terminating and whether it went unhandled. UnhandledExceptionsReporter builds one per
 * domain or thread exception event and hands it to the matching ignored-exception handler.
 */
using System;

namespace WindowsPriderix.Exceptions
{
    public class ExceptionDescription
    {
        private readonly bool _terminating;

        private readonly Exception _exceptionObject;
        
        private readonly object _source;

        private readonly bool _unhandled;        

        public ExceptionDescription(object source, Exception e, bool terminating, bool unhandled)
        {
            _source = source;
            _exceptionObject = e;
            _terminating = terminating;
            _unhandled = unhandled;
        }

        /// <summary>
        /// For exceptions reported directly rather than from an event: there is no source, and both
        /// flags are false.
        /// </summary>
        public ExceptionDescription(Exception e)
            : this(null, e, false, false)
        {
        }

        public Exception ExceptionObject
        {
            get { return _exceptionObject; }
        }
        public bool Unhandled
        {
            get { return _unhandled; }
        }
        public bool Terminating
        {
            get { return _terminating; }
        }
        public object Source
        {
            get { return _source; }
        }
    }
}
