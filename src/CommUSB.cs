/*
 * Talks to a USB device through LibUsbDotNet as an ICommunicator. open finds the device by vendor
 * id, product id and serial, and sets up bulk pipes on endpoint 2. send and read move packets over
 * those pipes. An optional IPacketChecker wraps outgoing packets and unwraps or rejects incoming
 * ones. close releases everything, and send calls it itself when it hits a CommException.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace ZennoRix.Communication
{
	public class CommUSB : ICommunicator
	{
		public CommUSB()
		{
			// Both timeouts start as -1 and are passed unchanged to every endpoint Write and Read
			// until a setter replaces them.
			set_read_timeout(-1);
			set_write_timeout(-1);
		}
		
		public	bool	connected
		{
			get { return m_connected; }
		}
		
		static public UsbRegDeviceList	search( UInt16 a_vid, UInt16 a_pid )
		{
			return UsbDevice.AllDevices.FindAll( new UsbDeviceFinder( a_vid, a_pid ));
		}
		
		public bool		open( UInt16 a_vid, UInt16 a_pid, string a_serial )
		{
			// Closing first makes reopening release any earlier device and clear the connected
			// flag.
			close();
			
			try
			{
				m_device = UsbDevice.OpenUsbDevice( new UsbDeviceFinder( a_vid, a_pid, a_serial ) );
				
				if( m_device == null )	return false;
				
				IUsbDevice	wDev = m_device as IUsbDevice;
				if( !ReferenceEquals( wDev, null ))
				{
					// If this is a "whole" usb device (libusb-win32, linux libusb)
					// it exposes an IUsbDevice interface. If not (WinUSB) the 
					// 'wholeUsbDevice' variable will be null indicating this is 
					// an interface of a device; it does not require or support 
					// configuration and interface selection.
					//
					wDev.SetConfiguration(1);
					wDev.ClaimInterface(0);
				}
				
				m_pipe_in  = m_device.OpenEndpointReader( ReadEndpointID.Ep02 );
				m_pipe_out = m_device.OpenEndpointWriter( WriteEndpointID.Ep02 );
				
				m_connected = true;
				
				return true;
			}
			catch( Exception )
			{
				// If setup fails after the device is opened, for example while claiming the
				// interface or opening an endpoint, this tears down the half-opened state.
				close();
				return false;
			}
		}
		
		
		public void		close()
		{
			if( m_device != null )
			{
				if( m_device.IsOpen )
				{
					IUsbDevice	wDev = m_device as IUsbDevice;
					if( !ReferenceEquals( wDev, null ))
					{
						// The interface is released before Close, mirroring the claim made in
						// open.
						wDev.ReleaseInterface(0);
					}
					
					m_device.Close();
				}
				
				m_device   = null;
				m_pipe_out = null;
				m_pipe_in  = null;
			}
			
			m_connected = false;
		}
		
		
		public void			set_read_timeout ( int a_to_ms )
		{
			m_read_timeout_ms = a_to_ms;
		}
		
		public void			set_write_timeout( int a_to_ms )
		{
			m_write_timeout_ms = a_to_ms;
		}
		
		public void			set_pack_checker( IPacketChecker a_checker )
		{
			m_checker = a_checker;
		}
				
		public void			send( byte[] a_packet )
		{
			try
			{
				if( ReferenceEquals( m_device, null ) || !m_device.IsOpen )	throw new CommClosedException();
				
				byte[]	wPacket = a_packet;
				// With a checker, the bytes written are its prepare output; otherwise the caller's
				// array goes out as is.
				if( !ReferenceEquals( m_checker, null ))	wPacket = m_checker.prepare( a_packet );
				
				ErrorCode	wErr;
				int			wRetry = 3;
				do
				{
					int	transferLength;
					// Up to three attempts: after the first failure wRetry drops to 2 and loops,
					// after the second to 1 and loops, after the third to 0 and stops.
					wErr = m_pipe_out.Write( wPacket, m_write_timeout_ms, out transferLength );
				}
				while( wErr != ErrorCode.None && --wRetry > 0 );
				
				if( wErr != ErrorCode.None )	throw new CommRutimeErrException();										// USBアクセスエラー
			}
			catch( CommException err )
			{
				// Closing here means later calls see the connection as closed; the exception is
				// then rethrown.
				close();
				throw err;
			}
		}
		
		
		public byte[]		read()
		{
			// Unlike send, a closed connection yields null here instead of an exception.
			if( ReferenceEquals( m_device, null ) || !m_device.IsOpen )	return null;
			
			byte[]	rp = new byte[RECV_MAX_SIZE];
			
			int		transferLength = 0;
			ErrorCode	wErr = m_pipe_in.Read( rp, m_read_timeout_ms, out transferLength );
			
			if( wErr != ErrorCode.None )	throw new CommTimeoutException();											// USBアクセスエラー
			
			if( transferLength <= 0 )	throw new CommTimeoutException();
			
			// The 1000-byte buffer is trimmed to the received length, so a 64-byte transfer
			// returns a 64-byte array.
			Array.Resize<byte>( ref rp, transferLength );
			
			if( ReferenceEquals( m_checker, null ))	return rp;
		
			byte[]	wPacket = m_checker.parse( rp );
		
			// A null from parse means the checker rejected the reply.
			if( ReferenceEquals( wPacket, null ))	throw new CommInvalidAnswerException();					// 応答パケットが不正
		
			return wPacket;
		}
		
		
		public void			flush()
		{
			if( !ReferenceEquals( m_pipe_in, null ))	m_pipe_in.ReadFlush();
		}
		
		
		public byte[]		send_and_read( byte[] a_packet )
		{
			send( a_packet );
			return read();
		}
		
		//---------------------------------------------
		// メンバ
		const int					RECV_MAX_SIZE = 1000;
		
        UsbDevice					m_device      = null;
		UsbEndpointReader			m_pipe_in     = null;
		UsbEndpointWriter			m_pipe_out    = null;
		IPacketChecker				m_checker     = null;
		
		bool						m_connected       = false;
		int							m_read_timeout_ms;
		int							m_write_timeout_ms;
	}
}
