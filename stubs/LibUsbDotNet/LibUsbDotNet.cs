// Stand-in for the LibUsbDotNet library and for the USB devices it reaches, with only the members
// that CommUSB calls. The devices plugged in are read from the environment variable LIBUSB_DEVICES
// each time the device list is asked for: comma-separated VID:PID:SERIAL, VID and PID in hex.
// Each device is a loopback: every transfer written to it is queued and read back in order.
using System;
using System.Collections.Generic;
using System.Globalization;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
	public enum ErrorCode
	{
		None = 0,
		IoTimedOut,
		DeviceNotOpen,
	}
	
	// A whole device, which takes configuration and interface selection.
	public interface IUsbDevice
	{
		bool	SetConfiguration( byte a_config );
		bool	ClaimInterface  ( int a_interface );
		bool	ReleaseInterface( int a_interface );
	}
	
	public class UsbDevice : IUsbDevice
	{
		public static UsbRegDeviceList	AllDevices
		{
			get
			{
				UsbRegDeviceList	wList    = new UsbRegDeviceList();
				string				wDevices = Environment.GetEnvironmentVariable( "LIBUSB_DEVICES" ) ?? "";
				foreach( string wDevice in wDevices.Split( ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries ))
				{
					string[]	wParts = wDevice.Split( ':', 3 );
					wList.Add( new UsbRegistry( int.Parse( wParts[0], NumberStyles.HexNumber ),
												int.Parse( wParts[1], NumberStyles.HexNumber ), wParts[2] ));
				}
				return wList;
			}
		}
		
		// The first plugged-in device that matches, opened; null where none matches.
		public static UsbDevice		OpenUsbDevice( UsbDeviceFinder a_finder )
		{
			return AllDevices.FindAll( a_finder ).Count > 0 ? new UsbDevice() : null;
		}
		
		public bool		IsOpen { get; private set; } = true;
		
		public void		Close()
		{
			IsOpen = false;
		}
		
		public bool		SetConfiguration( byte a_config )	{ return IsOpen; }
		public bool		ClaimInterface  ( int a_interface )	{ return IsOpen; }
		public bool		ReleaseInterface( int a_interface )	{ return IsOpen; }
		
		public UsbEndpointReader	OpenEndpointReader( ReadEndpointID a_id )
		{
			return new UsbEndpointReader( this );
		}
		
		public UsbEndpointWriter	OpenEndpointWriter( WriteEndpointID a_id )
		{
			return new UsbEndpointWriter( this );
		}
		
		internal readonly Queue<byte[]>	transfers = new Queue<byte[]>();
	}
	
	public class UsbEndpointWriter
	{
		internal UsbEndpointWriter( UsbDevice a_device )	{ m_device = a_device; }
		
		// Queues the transfer on the device; nothing waits, so the timeout is not used.
		public ErrorCode	Write( byte[] a_buffer, int a_timeout_ms, out int a_length )
		{
			a_length = 0;
			if( !m_device.IsOpen )	return ErrorCode.DeviceNotOpen;
			
			m_device.transfers.Enqueue( (byte[])a_buffer.Clone() );
			a_length = a_buffer.Length;
			return ErrorCode.None;
		}
		
		readonly UsbDevice	m_device;
	}
	
	public class UsbEndpointReader
	{
		internal UsbEndpointReader( UsbDevice a_device )	{ m_device = a_device; }
		
		// Hands back the oldest queued transfer, cut to the buffer's length. Nothing but the writer
		// fills the queue, so an empty queue times out at once.
		public ErrorCode	Read( byte[] a_buffer, int a_timeout_ms, out int a_length )
		{
			a_length = 0;
			if( !m_device.IsOpen )					return ErrorCode.DeviceNotOpen;
			if( m_device.transfers.Count == 0 )	return ErrorCode.IoTimedOut;
			
			byte[]	wTransfer = m_device.transfers.Dequeue();
			a_length = Math.Min( wTransfer.Length, a_buffer.Length );
			Array.Copy( wTransfer, a_buffer, a_length );
			return ErrorCode.None;
		}
		
		public void		ReadFlush()
		{
			m_device.transfers.Clear();
		}
		
		readonly UsbDevice	m_device;
	}
}

namespace LibUsbDotNet.Main
{
	public enum ReadEndpointID  : byte { Ep02 = 0x82 }
	public enum WriteEndpointID : byte { Ep02 = 0x02 }
	
	public class UsbDeviceFinder
	{
		// A null serial matches any serial.
		public UsbDeviceFinder( int a_vid, int a_pid, string a_serial = null )
		{
			Vid          = a_vid;
			Pid          = a_pid;
			SerialNumber = a_serial;
		}
		
		public int		Vid          { get; }
		public int		Pid          { get; }
		public string	SerialNumber { get; }
	}
	
	public class UsbRegDeviceList : List<UsbRegistry>
	{
		public UsbRegDeviceList	FindAll( UsbDeviceFinder a_finder )
		{
			UsbRegDeviceList	wFound = new UsbRegDeviceList();
			wFound.AddRange( FindAll( e => e.Vid == a_finder.Vid && e.Pid == a_finder.Pid
									   && ( a_finder.SerialNumber == null || e.SerialNumber == a_finder.SerialNumber )));
			return wFound;
		}
	}
}

namespace LibUsbDotNet.Info
{
	// One entry of the device list: a plugged-in device, not opened.
	public class UsbRegistry
	{
		internal UsbRegistry( int a_vid, int a_pid, string a_serial )
		{
			Vid          = a_vid;
			Pid          = a_pid;
			SerialNumber = a_serial;
		}
		
		public int		Vid          { get; }
		public int		Pid          { get; }
		public string	SerialNumber { get; }
	}
}
