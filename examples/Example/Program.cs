// Usage: Example VID PID TEXT (VID and PID in hex). Talks to the first USB device of that VID and
// PID and to the first FTDI port, sending TEXT to each and printing the reply.
using System;
using System.Text;
using System.Threading;
using ZennoRix.Communication;

ushort	vid  = Convert.ToUInt16( args[0], 16 );
ushort	pid  = Convert.ToUInt16( args[1], 16 );
byte[]	text = Encoding.UTF8.GetBytes( args[2] );

var found = CommUSB.search( vid, pid );
Console.WriteLine( $"USB devices {vid:x4}:{pid:x4}: {found.Count}" );
foreach( var device in found )
	Console.WriteLine( $"  {device.Vid:x4}:{device.Pid:x4} {device.SerialNumber}" );

CommUSB usb = new CommUSB();
if( found.Count > 0 && usb.open( vid, pid, found[0].SerialNumber ))
{
	ICommunicator link = usb;
	Console.WriteLine( "USB reply: " + Encoding.UTF8.GetString( link.send_and_read( text )));
	try
	{
		link.read();
	}
	catch( CommTimeoutException )
	{
		Console.WriteLine( "USB read with nothing to read: CommTimeoutException" );
	}
	link.close();
}

CommFTDI ftdi  = new CommFTDI();
string[] ports = ftdi.GetPorts();
Console.WriteLine( "FTDI ports: " + string.Join( ", ", ports ));
if( ports.Length > 0 && ftdi.open( ports[0] ))
{
	ftdi.send( text );
	byte[] reply = ftdi.read( (uint)text.Length );
	for( int i = 0; reply == null && i < 100; i++ )
	{
		Thread.Sleep( 10 );
		reply = ftdi.read();
	}
	Console.WriteLine( reply == null ? "FTDI: no reply" : "FTDI reply: " + Encoding.UTF8.GetString( reply ));
	ftdi.close();
}
