/*
 * Exception for token requests rejected over credentials; all three constructors pass message and
 * inner exception to Exception.
 */
using System;

namespace ContactsPhone.Exceptions
{
    class GetTokenInvalidCredentialsException : Exception
    {
        public GetTokenInvalidCredentialsException() : base() { }
        public GetTokenInvalidCredentialsException(string message) : base(message) { }
        public GetTokenInvalidCredentialsException(string message, Exception innerException) : base(message, innerException) { }
    }
}
