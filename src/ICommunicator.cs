using System;

namespace ZennoRix.Communication
{
	/**
	 * A link to the controller board, implemented by CommFTDI and CommUSB.
	 * Opening and the connected flag differ between the two, so they are not part of it.
	 */
	public interface ICommunicator
	{
		void	close();
		void	flush();
		void	send( byte[] a_packet );
		byte[]	read();
		byte[]	send_and_read( byte[] a_packet );
		void	set_read_timeout ( int a_to_ms );
		void	set_write_timeout( int a_to_ms );
		void	set_pack_checker( IPacketChecker a_checker );
	}
}
