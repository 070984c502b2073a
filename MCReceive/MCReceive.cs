/*
 * Joins an IPv4 multicast group on a chosen local interface and prints each UDP datagram it
 * receives, decoded as ASCII, together with the sender's endpoint. Main checks its three arguments
 * (group address, local interface address, port) and returns 1 on any parse or range failure. It
 * then binds a UDP socket and adds group membership. Receiving runs until an exception, which
 * prints the error and returns 1.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

class MCReceive {
  const int MIN_PORT = 1024;
  const int MAX_PORT = 65535;

  public static int Main(string[] args) {
    Socket s;
    IPEndPoint iep;
    int port;
    // Receive buffer size is 65507 bytes, the largest UDP payload over IPv4, so every datagram
    // fits in this buffer.
    int buflen = 65507;
    bool done = false;

    if (args.Length != 3) {
      Console.Error.WriteLine("Usage: MCReceive <Multicast IP> <Source Unicast IP> <Multicast Port>");
      return 1;
    }

    IPAddress multiip;
    try {
      multiip = IPAddress.Parse(args[0]);
    } catch (Exception) {
      Console.Error.WriteLine("That IP Address is not valid");
      return 1;
    }
    IPAddress localip;
    try {
      localip = IPAddress.Parse(args[1]);
    } catch (Exception e) {
      Console.Error.WriteLine(e.ToString() + " Is not a valid IP Address for your source.");
      return 1;
    }
    try {
      port = int.Parse(args[2]);
    } catch (Exception) {
      Console.Error.WriteLine("That is not a valid port.");
      return 1;
    }

    // Ports below 1024 are rejected, so 80 fails here while 5000 passes.
    if (port < MIN_PORT || port > MAX_PORT) {
      Console.Error.WriteLine("Invalid Port Specified.");
      Console.Error.WriteLine("Port must be between " + MIN_PORT + " and " + MAX_PORT);
      return 1;
    }

    try {
      s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp); 

      // ReuseAddress is set before Bind because it only affects later binds; it lets other sockets
      // bind the same port.
      s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

      iep = new IPEndPoint(IPAddress.Any, port);
      s.Bind(iep);

      // Membership is added after Bind; localip picks the interface that joins the group.
      s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(multiip, localip));

      // ReceiveFrom overwrites senderep with each sender's address and port.
      EndPoint senderep = new IPEndPoint(IPAddress.Any, 0);

      while (!done)
      {
	byte[] msg = new byte[buflen];
	int msglen = s.ReceiveFrom(msg, 0, buflen, SocketFlags.None, ref senderep);
	ASCIIEncoding enc = new ASCIIEncoding();
	// Only msglen bytes are decoded, and ASCIIEncoding turns any byte above 127 into '?'.
	Console.WriteLine("Received " + msglen + " bytes from " + senderep.ToString() + ": " + enc.GetString(msg, 0, msglen));
      }

      s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(multiip, IPAddress.Any));
      s.Close();
    } catch(SocketException se)   {
      Console.Error.WriteLine("Socket Exception: " + se.ToString());
      return 1;
    } catch (Exception e) {
      Console.Error.WriteLine("Exception: " + e.ToString());
      return 1;
    }


    return 0;
  }
}
