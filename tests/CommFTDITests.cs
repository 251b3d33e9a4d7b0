/*
 * Checks CommFTDI against the ports RB01 and RB02: listing ports, opening and closing, reading
 * only whole replies, flushing, and the 3000-byte limits. Each test opens through the shared
 * field, and Dispose closes it even when an assertion fails, so the next test can open the same
 * port.
 */
using System;
using System.Linq;
using Xunit;
using ZennoRix.Communication;

// The stand-in's devices are shared by the whole test run; each test closes what it opened.
public class CommFTDITests : IDisposable
{
	readonly CommFTDI m_ftdi = new CommFTDI();
	
	public void Dispose()
	{
		m_ftdi.close();
	}
	
	[Fact]
	public void GetPortsListsDevicesOfPid8960AndClosesAnOpenOne()
	{
		Assert.True( m_ftdi.open( "RB01" ));
		// GetPorts, called while RB01 is open, still lists it but leaves m_ftdi disconnected.
		Assert.Equal( new[] { "RB01", "RB02" }, m_ftdi.GetPorts() );
		Assert.False( m_ftdi.Connected );
		
		CommFTDI wOther = new CommFTDI();
		Assert.True( wOther.open( "RB01" ));		// the driver refuses a device still open
		wOther.close();
	}
	
	[Fact]
	public void OpenAndClose()
	{
		Assert.True( m_ftdi.open( "RB01" ));
		Assert.True( m_ftdi.Connected );
		m_ftdi.close();
		Assert.False( m_ftdi.Connected );
		Assert.False( m_ftdi.open( "NOPE" ));
	}
	
	[Fact]
	public void FailedOpenAfterAGoodOneGivesFalse()
	{
		Assert.True( m_ftdi.open( "RB01" ));
		// A failed open after a good one returns false and drops the earlier connection.
		Assert.False( m_ftdi.open( "NOPE" ));
		Assert.False( m_ftdi.Connected );
	}
	
	[Fact]
	public void ReadGivesThePacketBackOnceTheWholeReplyIsQueued()
	{
		Assert.True( m_ftdi.open( "RB02" ));
		m_ftdi.send( new byte[] { 1, 2, 3 } );
		Assert.Equal( new byte[] { 1, 2, 3 }, m_ftdi.read( 3 ));
		
		m_ftdi.send( new byte[] { 4, 5 } );
		// With only two of the four bytes queued, read returns null rather than a partial packet.
		// The read with no count then returns all four bytes.
		Assert.Null( m_ftdi.read( 4 ));
		m_ftdi.send( new byte[] { 6, 7 } );
		Assert.Equal( new byte[] { 4, 5, 6, 7 }, m_ftdi.read() );
		
		m_ftdi.send( new byte[] { 8 } );
		m_ftdi.flush();
		Assert.Null( m_ftdi.read( 1 ));
		
		// Neither goes past the 3000-byte buffers, even with the whole reply queued.
		m_ftdi.send( new byte[3000] );
		m_ftdi.send( new byte[] { 9 } );
		// Past 3000 bytes, read and send both throw ArgumentOutOfRangeException, and the link
		// stays connected.
		Assert.Throws<ArgumentOutOfRangeException>( () => m_ftdi.read( 3001 ));
		Assert.Throws<ArgumentOutOfRangeException>( () => m_ftdi.send( new byte[3001] ));
		Assert.True( m_ftdi.Connected );
	}
	
	[Fact]
	public void SendThatDoesNotFitWholeThrowsAndCloses()
	{
		Assert.True( m_ftdi.open( "RB02" ));
		m_ftdi.send( new byte[3000] );
		// A second 3000-byte send cannot fit whole, so it throws CommException and closes the
		// link.
		Assert.Throws<CommException>( () => m_ftdi.send( new byte[3000] ));
		Assert.False( m_ftdi.Connected );
		Assert.Throws<CommClosedException>( () => m_ftdi.send( new byte[] { 1 } ));
	}
}
