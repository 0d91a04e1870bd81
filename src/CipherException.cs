/*
 * Exception type with the three usual constructors: no arguments, a message, or a message plus an
 * inner exception.
 */
using System;

public sealed class CipherException : Exception
{
    public CipherException()
    {
    }

    public CipherException(string message)
        : base(message)
    {
    }

    public CipherException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
