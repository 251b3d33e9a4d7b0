/*
 * Checks CommUSB against devices 1234:5678 with serials SN01 and SN02, each of which hands back
 * every written packet in order. The tests cover search, open and close, plain exchange, the
 * packet checker, timeouts, flush and use after close. Opened supplies a link connected to SN02.
 */
using System;
using System.Linq;
using Xunit;
using ZennoRix.Communication;

public class CommUSBTests
{
	// The caller's part: a header byte is put before each packet and checked on each reply.
	class HeaderChecker : IPacketChecker
	{
		public byte[] prepare( byte[] a_packet )	{ return new byte[] { 0xA5 }.Concat( a_packet ).ToArray(); }
		/// <summary>
		/// A reply without the 0xA5 header gives null, which CommUSB reports as
		/// CommInvalidAnswerException.
		/// </summary>
		public byte[] parse( byte[] a_packet )		{ return a_packet[0] == 0xA5 ? a_packet.Skip( 1 ).ToArray() : null; }
	}
	
	static CommUSB Opened()
	{
		CommUSB wUsb = new CommUSB();
		Assert.True( wUsb.open( 0x1234, 0x5678, "SN02" ));
		return wUsb;
	}
	
	[Fact]
	public void SearchListsThePluggedInDevicesOfThatVidAndPid()
	{
		Assert.Equal( new[] { "SN01", "SN02" }, CommUSB.search( 0x1234, 0x5678 ).Select( d => d.SerialNumber ));
		Assert.Empty( CommUSB.search( 0x1234, 0x0001 ));
	}
	
	[Fact]
	public void OpenAndClose()
	{
		CommUSB wUsb = Opened();
		Assert.True( wUsb.connected );
		wUsb.close();
		Assert.False( wUsb.connected );
		Assert.False( wUsb.open( 0x1234, 0x5678, "SN99" ));
		Assert.False( wUsb.connected );
	}
	
	[Fact]
	public void ExchangeHandsBackWhatTheDeviceReturned()
	{
		ICommunicator wLink = Opened();
		wLink.send( new byte[] { 1, 2, 3 } );
		Assert.Equal( new byte[] { 1, 2, 3 }, wLink.read() );
		Assert.Equal( new byte[] { 4, 5 }, wLink.send_and_read( new byte[] { 4, 5 } ));
	}
	
	[Fact]
	public void PacketCheckerPreparesWhatIsSentAndParsesWhatIsRead()
	{
		CommUSB wUsb = Opened();
		wUsb.set_pack_checker( new HeaderChecker() );
		wUsb.send( new byte[] { 8, 9 } );
		wUsb.set_pack_checker( null );
		// The checker is applied at send time and at read time separately. Because it was removed
		// before this read, the header that prepare added comes back unparsed as A5 8 9.
		Assert.Equal( new byte[] { 0xA5, 8, 9 }, wUsb.read() );
		
		wUsb.send( new byte[] { 0xA5, 3 } );
		wUsb.send( new byte[] { 7 } );
		wUsb.set_pack_checker( new HeaderChecker() );
		// The checker is set only now, so the queued A5 3 parses to 3, and the next reply, 7,
		// lacks the header and throws.
		Assert.Equal( new byte[] { 3 }, wUsb.read() );
		Assert.Throws<CommInvalidAnswerException>( () => wUsb.read() );
	}
	
	[Fact]
	public void ReadWithNothingToReadTimesOutAndLeavesTheLinkOpen()
	{
		CommUSB wUsb = Opened();
		// An empty device queue times out at once. The timeout throws but leaves the link
		// connected.
		Assert.Throws<CommTimeoutException>( () => wUsb.read() );
		Assert.True( wUsb.connected );
	}
	
	[Fact]
	public void FlushDropsQueuedReply()
	{
		CommUSB wUsb = Opened();
		wUsb.send( new byte[] { 1 } );
		// flush discards the queued reply, so the next read finds nothing and times out.
		wUsb.flush();
		Assert.Throws<CommTimeoutException>( () => wUsb.read() );
	}
	
	[Fact]
	public void ClosedLinkSendThrowsAndReadGivesNull()
	{
		CommUSB wUsb = Opened();
		wUsb.close();
		Assert.Throws<CommClosedException>( () => wUsb.send( new byte[] { 1 } ));
		// After close, send throws but read returns null instead of throwing.
		Assert.Null( wUsb.read() );
	}
}
