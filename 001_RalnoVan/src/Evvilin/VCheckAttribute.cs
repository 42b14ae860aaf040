/*
 * Marks a method whose failures are of the given gravity. The mark is read by no code at run time.
 */
using System;

namespace Evvilin
{
    public enum ErrorLevel
    {
        Fatal,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class VCheckAttribute : Attribute
    {
        public VCheckAttribute(ErrorLevel level) => Level = level;

        public ErrorLevel Level { get; }
    }
}
