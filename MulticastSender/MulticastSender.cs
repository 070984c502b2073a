/*
 * Reads lines typed at the console, adds a running packet number to each, and sends each line as
 * an ASCII UDP datagram to the multicast group and port named on the command line, using the TTL
 * also given there. Each send is timed with a stopwatch, and both the line and its timing are
 * appended to a log file. A background thread shares the same socket and synchronized writer,
 * receiving datagrams and printing and logging each one with its source endpoint. The TTL option
 * is set before that thread starts, and closing the socket when input ends stops the thread's
 * receive loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Text;
class MulticastSender {
		/// <summary>
		/// Both bounds are inclusive, so 1024 and 65534 are accepted while 1023 and 65535 are
		/// refused.
		/// </summary>
		private const int Min_Port = 1024;
		private const int Max_Port = 65534;
		public static void Main(String[] args)
		{
			int multicastPort = 0;
			int TTL = 0;
			int pktNum = 0;
			IPAddress ip;
			IPEndPoint ipe;
			Stopwatch packetSendTimer;
			string timeStamp;
			bool quitting = false;
			Thread receiveThread;
			ThreadStart start;
			string pkt;
			ASCIIEncoding ASCII;
			byte[] bytes;
			long elapsedTicks;
			string packetStats;
			MulticastSender ms = new MulticastSender();
			if(args.Length != 3)
			{
				Console.Error.WriteLine("Usage: MCSend <Multicast IP> <Multicast Port> <TTL>");
				return;
			}
			try
			{
				ip = IPAddress.Parse(args[0]);
			}
			catch(Exception e)
			{
				Console.Error.WriteLine("The IP address you have entered is invalid.");
				return;
			}
			try
			{
				multicastPort = Int32.Parse(args[1]);
			}
			catch(Exception e)
			{
				Console.Error.WriteLine("Invalid Port Specified.");
				return;
			}
			if((multicastPort < Min_Port) || (multicastPort > Max_Port))
			{
				Console.Error.WriteLine("That port is not in the correct range.");
				Console.Error.WriteLine("The port must be between " + Min_Port + " and " + Max_Port);
				return;
			}
			try
			{
				TTL = Int32.Parse(args[2]);
			}
			catch(Exception e)
			{
				Console.Error.WriteLine("Invalid TTL Specified.");
				return;
			}
			// The multicast TTL is an 8-bit IP header field, so only 0 to 255 fits, and 0 keeps
			// datagrams on the local host.
			if((TTL < 0) || (TTL > 255))
			{
				Console.Error.WriteLine("That TTL is not in the correct range.");
				Console.Error.WriteLine("The TTL must be between 0 and 255.");
				return;
			}
			ipe = new IPEndPoint(ip, multicastPort);
			try
			{
				packetSendTimer = new Stopwatch();
				packetSendTimer.Reset();
				// The receive thread writes replies to the same log, so the writer is synchronized.
				TextWriter tw = TextWriter.Synchronized(new StreamWriter(@"C:\mc_send_log.txt",true));
				Socket mcastSock = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
				mcastSock.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastTimeToLive,TTL);
				// The delegate captures this socket and writer, so the receive thread works on the
				// same objects the send loop uses.
				start = delegate () { ms.packetReceive(mcastSock,tw); };
				receiveThread = new Thread(start);
				receiveThread.IsBackground = true;
				receiveThread.Start();
				Console.WriteLine("Set to multicast to {0} on port {1}.",ip,multicastPort);
				Console.WriteLine("Begin typing.  [Enter/Return] to send line, [Ctrl]-[C] to quit:\n");
				tw.WriteLine(DateTime.Now + "\r\n");
				while(!quitting)
				{
					// The packet number is appended after a colon, so typing "hi" as the third
					// line sends "hi:2" because numbering starts at zero.
					// At the end of the input ReadLine returns null and the sender quits.
					pkt = Console.ReadLine();
					if(pkt == null) { quitting = true; continue; }
					pkt = pkt + ":" + pktNum;
					tw.WriteLine(pkt);
					// The timer runs until after SendTo, so the ticks also cover building the
					// timestamp and encoding. It is reset after each packet, so each count covers
					// one packet only.
					packetSendTimer.Start();
					// The fields are not zero-padded, so 9:05:03.007 is written as "9:5:3:7".
					timeStamp = DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second + ":" + DateTime.Now.Millisecond;
					ASCII = new ASCIIEncoding();
					bytes = ASCII.GetBytes(pkt);
					mcastSock.SendTo(bytes,0,bytes.Length,SocketFlags.None,ipe);
					packetSendTimer.Stop();
					// These are Stopwatch ticks, whose length depends on Stopwatch.Frequency, not
					// 100-nanosecond DateTime ticks.
					elapsedTicks = packetSendTimer.ElapsedTicks;
					packetStats = "<Sent " + bytes.Length + " bytes in " + elapsedTicks + " ticks at " + timeStamp + ">";
					Console.WriteLine(packetStats + "\r\n");
					tw.WriteLine(packetStats);
					tw.Flush();
					packetSendTimer.Reset();
					pktNum++;
				}
				// Thread.Abort is not supported on .NET; closing the socket ends the receive thread's wait.
				mcastSock.Close();
				tw.WriteLine("------------END OF TRANSMISSION------------");
				tw.Flush();
				tw.Close();
			}
			catch (SocketException se)
			{
				Console.Error.WriteLine("Socket Exception: "+se);
				return;
			}
			catch (IOException ioe)
			{
				Console.Error.WriteLine("IO Exception: "+ioe);
				return;
			}
			catch (ThreadAbortException tae)
			{
				Console.Error.WriteLine("Thread Abort Exception: "+tae);
				return;
			}
			catch (ThreadInterruptedException tie)
			{
				Console.Error.WriteLine("Thread Interrupted Exception: "+tie);
				return;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Exception: "+e);
				return;
			}
		}
		private void packetReceive(Socket sock, TextWriter tw)
		{
			try
			{
				// The socket binds to every local interface on port 65535. ReceiveFrom then
				// overwrites ep with each datagram's source, so the printed endpoint is the sender
				// of that message.
				EndPoint ep = new IPEndPoint(IPAddress.Any,65535);
				ASCIIEncoding ASCII = new ASCIIEncoding();
				// The receive buffer holds 65507 bytes, the largest UDP payload over IPv4, so each
				// reply is read whole.
				byte[] incomingBuffer = new byte[65507];
				sock.Bind(ep);
				while(true)
				{
					// This call blocks until a datagram arrives. Once the main thread closes the
					// socket, it throws instead, and the catch below ends the thread.
					int nBytesReceived = sock.ReceiveFrom(incomingBuffer,ref ep);
					// Only the first nBytesReceived bytes are decoded, so leftover bytes from a
					// longer earlier message never show up in a later one.
					string sMessageReceived = ASCII.GetString(incomingBuffer,0,nBytesReceived);
					String fullMessage = "<Message from " + ep + ": " + sMessageReceived + ">\r\n";
					Console.WriteLine(fullMessage);
					tw.WriteLine(fullMessage);
					tw.Flush();
				}
			}
			catch (SocketException se)
			{
				Console.Error.WriteLine("Socket Exception: "+se);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Exception: "+e);
			}
		}
	}
