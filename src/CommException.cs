/*
 * Defines a base exception for the communication library and five subclasses without messages, so
 * callers can catch each failure separately or all together.
 */
using System;

namespace ZennoRix.Communication
{
	public class CommException : Exception
	{
		public CommException()
		{
		}
		
		public CommException( string a_message ) : base( a_message )
		{
		}
	}
	
	public class CommClosedException        : CommException {}
	public class CommRutimeErrException     : CommException {}
	public class CommTimeoutException       : CommException {}
	public class CommInvalidAnswerException : CommException {}
	public class CommDiscoverException      : CommException {}
}
