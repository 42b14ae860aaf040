/*
 * Tells the exceptions a catch must never swallow: the process cannot go on after them.
 */
using System;
using System.Threading;

namespace Evvilin.Core.Services
{
    public static class FatalExceptionFilter
    {
        public static bool IsFatal(Exception ex) =>
            ex is OutOfMemoryException || ex is StackOverflowException
            || ex is AccessViolationException || ex is ThreadAbortException;
    }
}
