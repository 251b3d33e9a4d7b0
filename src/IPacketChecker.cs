using System;

namespace ZennoRix.Communication
{
	/**
	 * Handed in by the library's caller through ICommunicator.set_pack_checker.
	 */
	public interface IPacketChecker
	{
		// Applied to each packet before it is written.
		byte[]	prepare( byte[] a_packet );
		// Applied to each reply; null means the reply is invalid.
		byte[]	parse( byte[] a_packet );
	}
}
