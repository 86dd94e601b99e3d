/*
 * Exception for token request failures; all three constructors pass their arguments to Exception.
 */
using System;

namespace ContactsPhone.Exceptions
{
    class GetTokenGenericException : Exception
    {
        public GetTokenGenericException() : base() { }
        public GetTokenGenericException(string message) : base(message) { }
        public GetTokenGenericException(string message, Exception innerException) : base(message, innerException) { }
    }
}
