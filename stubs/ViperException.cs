// Stand-in for the programmer framework's ViperExceptions: an exception that carries an error code.
using System;

namespace ViperExceptions;

public class ViperException : Exception {
    public ViperException(Enum errorCode, string message) : base(message) {
        ErrorCode = errorCode;
    }

    public Enum ErrorCode { get; }
}
