using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

internal class MulticastReceiver
{
	//Minimum and Maximum values for a valid port.
	private const int Min_Port = 1024;
	private const int Max_Port = 65534;
	public static void Main(string[] args)
	{
		bool quit = false;
		bool started = false;
		// The receive buffer holds 65507 bytes, the largest UDP payload over IPv4, so each
		// datagram is read whole.
		int size = 65507;
		int seq;
		int expected =0; //Expected sequence number.
		
		
		// Check the number of parameters passed.
		// If it's the correct number, attempt to parse the IP and ports.
		if (args.Length != 3)
		{
			Console.Error.WriteLine("Usage: MCReceive <Multicast IP> <Multicast Port> <Unicast IP of Source>");
			return;
		}
		MulticastReceiver mc = new MulticastReceiver();

		IPAddress ip;
		try
		{
			ip = IPAddress.Parse(args[0]);
		}
		catch (Exception)
		{
			Console.Error.WriteLine("That IP Address is not valid");
			return;
		}

		int port;
		try
		{
			port = Int32.Parse(args[1]);
		}
		catch (Exception)
		{
			Console.Error.WriteLine("That is not a valid port.");
			return;
		}

		// Checks the integer entered is a valid port number.
		if ((port < Min_Port) || (port > Max_Port))
		{
			Console.Error.WriteLine("That port is not in the correct range.");
			Console.Error.WriteLine("The port must be between " + Min_Port + " and " + Max_Port);
			return;
		}
		
		//parse ip address of source to send to for NACKs
		IPAddress Uip;
		try
		{
			Uip = IPAddress.Parse(args[2]);
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e.ToString()+" Is not a valid IP Address for your source.");
			return;
		}
		
		StreamWriter sw;
		string logTime;
		Socket mcSocket;

		//Begin the process.
		try
		{
			// The log is opened in append mode, so runs accumulate in one file.
			sw = new StreamWriter(@"C:\mc_receive_log.txt",true);
			// The fields are not zero-padded, so 09:05:03.007 is written as "9:5:3:7".
			logTime = DateTime.Now.Hour + ":"  
				+ DateTime.Now.Minute+  ":" 
				+ DateTime.Now.Second + ":"  
				+ DateTime.Now.Millisecond;
			// Create an endpoint for the socket that binds to any IP address and the port given.
			IPEndPoint ipEndpoint = new IPEndPoint(IPAddress.Any, port);
			// Create the socket to use for multicast purposes.
			mcSocket = new Socket(AddressFamily.InterNetwork,
				SocketType.Dgram,
				ProtocolType.Udp);

			// Set reuseaddress option.
			mcSocket.SetSocketOption(SocketOptionLevel.Socket,
				SocketOptionName.ReuseAddress,
				1);

			// Bind to the given port.
			mcSocket.Bind(ipEndpoint);

			// Tell the socket that we want to use it for Multicasting.
			// Don't forget that we want to join the socket to the same MC address group as those sending to it.
			mcSocket.SetSocketOption(SocketOptionLevel.IP,
				SocketOptionName.AddMembership,
				new MulticastOption(ip));

			// Create an endpoint to hold the sender's details once data is received.
			// ReceiveFrom overwrites this with the actual sender's address and port, so it is what
			// gets printed.
			EndPoint ep = new IPEndPoint(ip, port);
			
			sw.WriteLine(DateTime.Now+"\r\n");
			sw.Flush();

			Console.WriteLine("Listening to {0} on port {1} from the source {2}", ip, port,Uip);
			Console.WriteLine("Waiting to receive data.\n");
			// Main loop, will receive data until main thread is quit.
			while (!quit)
			{
				// Create a buffer to receive data into.
				byte[] buffer = new byte[size];

				// receive data, store the amount in 'recieved'.
				int received = mcSocket.ReceiveFrom(buffer, 
					0,
					size,
					SocketFlags.None,
					ref ep);


				logTime = DateTime.Now.Hour + ":"  
					+ DateTime.Now.Minute+  ":" 
					+ DateTime.Now.Second + ":"  
					+ DateTime.Now.Millisecond;

				// ascii encode the bytes received into a string.
				ASCIIEncoding encoded = new ASCIIEncoding();

				//retreive sequnce from packet
				seq = mc.getSequence(encoded.GetString(buffer, 0, received));
				
				// On the first packet started is still false, so the expected count is set to
				// that packet's own sequence and the first message never triggers a NACK. From
				// then on the running counter is the expected value.
				expected = mc.initCount(seq,expected,started);

				//remove sequence from packet for writing to file
				string str = mc.stripSeq(encoded.GetString(buffer, 0, received));
				
				// Only an in-order packet is printed and logged with its payload. An out-of-order
				// packet is only answered with a NACK.
				if (seq != expected){
				byte[] sendBuf = encoded.GetBytes("NACK");
				
				//Put ip  for destination computer here
				IPEndPoint sourceEndPoint = new IPEndPoint(Uip, 65535); 
                // NACKs go to the source's unicast IP on port 65535, which is above the range
                // accepted for the listening port.
                mcSocket.SendTo(sendBuf, 0, sendBuf.Length, SocketFlags.None, sourceEndPoint);
				Console.WriteLine("<Sent {0}>", encoded.GetString(sendBuf));
				sw.WriteLine("<Sent {0}>", encoded.GetString(sendBuf));
				sw.Flush();
				expected = seq;
				}
				else{
					 Console.WriteLine("<Received {0} bytes from {1} at {2}>: {3}\r\n",
						received,
						ep.ToString(),
						logTime,
						str);

					 sw.WriteLine("<Received {0} bytes from {1} at {2}>: {3}\r\n",
						received,
						ep.ToString(),
						logTime,
						str);
					sw.Flush();
				}
				// After a NACK the expected count follows the datagram that arrived. For example,
				// if 5 is expected and 7 arrives, a NACK is sent and 8 is expected next.
				expected++;
				started = true;
			}

			// Tell the socket that we don't want to use it to Multicast anymore.
			mcSocket.SetSocketOption(SocketOptionLevel.IP,
				SocketOptionName.DropMembership,
				new MulticastOption(ip));

			// Close the socket.
			mcSocket.Close();
		}
		catch (SocketException e)
		{
			Console.Error.WriteLine("Socket Exception: " + e.ToString());
			return;
		}
		catch (IOException e)
		{
			Console.Error.WriteLine("IO Exception: " + e.ToString());
			return;
		}
		catch (Exception e)
		{
			Console.Error.WriteLine("Exception: " + e.ToString());
			return;
		}

	}
	
	private int getSequence (string data){
	try{
	    char[] sep = {':'};
		string[] parsedPacket = data.Split(sep);
		// The sequence is the text after the last ':'. If that text does not parse as an integer,
		// or the packet has no ':' and is not a number, this returns 0.
		return Int32.Parse(parsedPacket[parsedPacket.Length-1]);
		}
		
		catch(Exception e)
		{
			Console.Error.WriteLine("Exception: " + e.ToString());
			return 0;
		}
	}
	
	private string stripSeq (string data){
	    try
		{
		string str ="";
	    char[] sep = {':'};
		string[] parsedPacket = data.Split(sep);
		// This joins every field except the last with its ':' separators, so only the sequence
		// is dropped. For example, "a:b:12" becomes "a:b".
		for (int i = 0; i < parsedPacket.Length-1; ++i){
		str+=(i == 0 ? "" : ":")+parsedPacket[i];
		}
		return str  ;
		}
		
		catch(Exception e)
		{
			Console.WriteLine("Exception: " + e.ToString());
			return null;
		}
	}
	
	private int initCount(int seq, int expected,bool started)
	{
	    try
		{
		if(!started){
		return seq;
		}
		else{
		return expected;
		}
		}
		catch(Exception e)
		{
			Console.Error.WriteLine("Exception: " + e.ToString());
			return 0;
		}
	}
}
