using System;
using System.Threading;
using System.Collections.Generic;

namespace WindowsPriderix.Exceptions
{
    /// <summary>
    /// Unhandled class that allows to generate bug report for unhandled exceptions
    /// </summary>
    public static class UnhandledExceptionsReporter
    {
        /// <summary>
        /// Delegate for for handling ignoring exception
        /// </summary>
        /// <param name="exd"></param>
        /// <returns></returns>
        public delegate bool IgnoredExceprionHandler(ExceptionDescription exd);

        /// <summary>
        /// Guards against subscribing twice, which would run every handler twice per exception.
        /// </summary>
        private static bool _handlersSet;
        private static readonly Dictionary<Type, IgnoredExceprionHandler> _ignoredExceptions = new Dictionary<Type, IgnoredExceprionHandler>();

        /// <summary>
        /// Whether to add unhandled exception event handler in AppDomain.CurrentDomain
        /// </summary>
        public static bool ExceptionHandlersRegistred
        {
            get { return _handlersSet; }
            set
            {
                if (value)
                {
                    if (!_handlersSet)
                    {
                        AppDomain.CurrentDomain.UnhandledException += CurrentDomainExceptionHandler;
                        _handlersSet = true;
                    }
                }
                else
                {
                    AppDomain.CurrentDomain.UnhandledException -= CurrentDomainExceptionHandler;
                    _handlersSet = false;
                }
            }
        }
        
        /// <summary>
        /// Adds new exception type to ignore list
        /// </summary>
        /// <typeparam name="T">Any class inherited from Exception</typeparam>
        /// <param name="handler">Delegate  to call when this exception happens</param>
        /// <remarks>
        /// If we are already have handler to this type, it will be overriden
        /// </remarks>
        public static void AddIgnoredException<T>(IgnoredExceprionHandler handler) where T : Exception
        {
            AddIgnoredException(typeof(T), handler);
        }

        /// <summary>
        /// Removes exception type to ignore list
        /// </summary>
        /// <typeparam name="T">Any class inherited from Exception</typeparam>
        public static void RemoveIgnoredException<T>() where T : Exception
        {
            RemoveIgnoredException(typeof(T));
        }
        
        /// <summary>
        /// Checks if Exception is put in ignoring list
        /// </summary>
        /// <typeparam name="T">Any class inherited from Exception</typeparam>
        public static bool IsIgnored<T>() where T : Exception
        {
            return IsIgnored(typeof(T));
        }

        /// <summary>
        /// Checks if specific Exception is put in ignoring list
        /// </summary>
        /// <param name="type">Exception type</param>
        public static bool IsIgnored(Type type)
        {
            if (type == null) throw new ArgumentNullException("type");
            // Exception itself is accepted as well as its subclasses.
            if (!(type.IsSubclassOf(typeof(Exception)) || type == typeof(Exception)))
            {
                throw new ArgumentException(type.FullName + " is not System.Exception");
            }
            // first check if there's direct handler
            bool hasHandler = _ignoredExceptions.ContainsKey(type);
            if (!hasHandler)
            {
                // Otherwise, look for a parent type
                foreach (Type exceptionType in _ignoredExceptions.Keys)
                {
                    if (type.IsSubclassOf(exceptionType))
                    {
                        hasHandler = true;
                        break;
                    }
                }
            }
            return hasHandler;
        }

        /// <summary>
        /// Adds new exception type to ignore list
        /// </summary>
        /// <param name="type">Exception type</param>
        /// <param name="handler">Delegate  to call when this exception happens</param>
        /// <remarks>
        /// If we are already have handler to this type, it will be overriden.
        /// </remarks>
        public static void AddIgnoredException(Type type, IgnoredExceprionHandler handler)
        {
            if (type == null) throw new ArgumentNullException("type");
            if (!_ignoredExceptions.ContainsKey(type))
            {
                // A null handler is allowed: the type counts as ignored but nothing is called.
                _ignoredExceptions.Add(type, handler);
            }
            else
            {
                _ignoredExceptions[type] = handler;
            }
        }

        /// <summary>
        /// Removes exception type to ignore list
        /// </summary>
        /// <param name="type">Exception type</param>
        public static void RemoveIgnoredException(Type type)
        {
            if (type == null) throw new ArgumentNullException("type");
            if (_ignoredExceptions.ContainsKey(type))
            {
                _ignoredExceptions.Remove(type);
            }
        }               

        #region Exception handlers

        /// <summary>
        /// Only types in the list are acted on; everything else passes through without any action.
        /// </summary>
        private static void DoReport(ExceptionDescription exd)
        {
            // For AppDomain events the object may be no Exception, so ExceptionObject can be null
            // here and GetType throws.
            if (IsIgnored(exd.ExceptionObject.GetType()))
            {
                IgnoredExceprionHandler handler = GetIgnoredExceptionHandler(exd);
                // if handler was set we invoke it
                if (handler != null)
                {
                    // The bool result of the handler is discarded.
                    handler(exd);
                }
            }                                    
        }

        private static IgnoredExceprionHandler GetIgnoredExceptionHandler(ExceptionDescription exd)
        {
            Type type = exd.ExceptionObject.GetType();
            IgnoredExceprionHandler result = null;
            // first check if there's direct handler, otherwise look for the nearest parent type
            while (type != null && !_ignoredExceptions.TryGetValue(type, out result))
            {
                type = type.BaseType;
            }
            return result;
        }

        /// <summary>
        /// Never subscribed to any event within this class.
        /// </summary>
        private static void ApplicationThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            DoReport(new ExceptionDescription(sender, e.Exception, false, true));            
        }

        private static void CurrentDomainExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // The "as" cast yields null when a non-Exception object was thrown.
            DoReport(new ExceptionDescription(sender, e.ExceptionObject as Exception, e.IsTerminating, true));
        }

        #endregion//Exception handlers
    }
}
