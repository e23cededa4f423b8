/*
 * Exception type for an AutoPlay policy that is not defined, with the standard message and
 * inner-exception constructors.
 */
using System;

namespace syvatia.check.apdi
{
    class NotDefinedAutoPlayPolicy : Exception
    {
        public NotDefinedAutoPlayPolicy() { }
        public NotDefinedAutoPlayPolicy(string message) : base(message) { }
        public NotDefinedAutoPlayPolicy(string message, Exception inner) : base(message, inner) { }
    }
}
