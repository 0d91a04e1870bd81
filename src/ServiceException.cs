/*
 * Sealed exception for service errors. It offers the standard constructors plus a private
 * serialization constructor.
 */
using System;
using System.Runtime.Serialization;

internal sealed class ServiceException : Exception
{
	public ServiceException()
	{
	}

	public ServiceException(string message) : base(message)
	{
	}

	public ServiceException(string message, Exception inner) : base(message, inner)
	{
	}

	private ServiceException(SerializationInfo info, StreamingContext context) : base(info, context)
	{
	}
}
