/*
 * Tests drive the sender and receiver programs end to end over loopback multicast, watching their
 * console output and log files. Each test starts its receiver before the sender so that no
 * datagram is lost, and gives each test its own port so that runs don't cross. The sender appends
 * a colon and a running number to each typed line, and the receiver strips it off before printing.
 * Send injects hand-made datagrams with chosen numbers, to test how the receiver handles gaps.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The sender binds UDP port 65535 for replies, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Run inside a network namespace whose loopback carries multicast (test.sh sets it up).
public class FlowTests
{
	private const string Group = "239.1.2.3";
	private const string Source = "127.0.0.1";

	private static RunningProgram StartSender(string port)
	{
		// TTL 1 keeps the datagrams on the local link.
		var sender = new RunningProgram("MulticastSender", Group, port, "1");
		sender.WaitFor("Begin typing");
		// The reply thread binds port 65535 just after the prompt.
		Thread.Sleep(500);
		return sender;
	}

	private static void Send(string text, int port)
	{
		// Send goes around the sender program, so the test picks the sequence suffix itself.
		using var udp = new UdpClient();
		byte[] bytes = Encoding.ASCII.GetBytes(text);
		udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(Group), port));
	}

	[Fact]
	public void SenderLinesAreReceivedAndLogged()
	{
		using var receiver = new RunningProgram("MulticastReceiver", Group, "5001", Source);
		receiver.WaitFor("Waiting to receive data");
		using var sender = StartSender("5001");
		sender.Type("hello");
		sender.Type("a:b");
		// The byte counts include the suffix: "hello:0" is 7 bytes and "a:b:1" is 5, and the
		// receiver still prints "a:b" whole.
		receiver.WaitFor(@"^<Received 7 bytes from \S+ at [\d:]+>: hello\r?$");
		receiver.WaitFor(@"^<Received 5 bytes from \S+ at [\d:]+>: a:b\r?$");
		sender.WaitFor(@"^<Sent 7 bytes in \d+ ticks at [\d:]+>");
		sender.WaitFor(@"^<Sent 5 bytes in \d+ ticks at [\d:]+>");
		// Outside Windows this name has no root, so Log reads it from the program's working
		// folder.
		string receiveLog = receiver.Log(@"C:\mc_receive_log.txt");
		Assert.Contains(">: hello\r\n", receiveLog);
		Assert.Contains(">: a:b\r\n", receiveLog);
		Assert.Contains("hello:0\n", sender.Log(@"C:\mc_send_log.txt"));
	}

	[Fact]
	public void GapIsAnsweredWithNackAndReceivingGoesOn()
	{
		using var receiver = new RunningProgram("MulticastReceiver", Group, "5002", Source);
		receiver.WaitFor("Waiting to receive data");
		using var sender = StartSender("5002");
		sender.Type("hello");
		receiver.WaitFor(">: hello");
		// "hello" went out as number 0, so jumping to 5 leaves a gap.
		Send("jump:5", 5002);
		receiver.WaitFor("^<Sent NACK>");
		sender.WaitFor(@"^<Message from 127\.0\.0\.1:5002: NACK>");
		Send("after:6", 5002);
		receiver.WaitFor(@">: after\r?$");
		// The datagram that showed the gap is dropped rather than printed, while "after:6" follows
		// 5 and is accepted.
		Assert.DoesNotContain("jump", receiver.Output);
	}

	[Fact]
	public void MCReceivePrintsDatagramWhole()
	{
		using var receiver = new RunningProgram("MCReceive", Group, Source, "5003");
		using var sender = StartSender("5003");
		sender.Type("text");
		// MCReceive takes its arguments in a different order and prints the payload with its
		// suffix, so "text:0" is 6 bytes.
		receiver.WaitFor(@"^Received 6 bytes from \S+: text:0$");
	}

	[Fact]
	public void ArgumentErrorsStopBeforeListening()
	{
		// The two main programs exit with 0 even on bad arguments, while MCReceive exits with 1;
		// the sender refuses port 65535, which it binds for replies.
		ExitsWith("MulticastSender", 0, "Usage: MCSend <Multicast IP> <Multicast Port> <TTL>", Group, "5000");
		ExitsWith("MulticastSender", 0, "The IP address you have entered is invalid.", "x", "5000", "1");
		ExitsWith("MulticastSender", 0, "The port must be between 1024 and 65534", Group, "65535", "1");
		ExitsWith("MulticastSender", 0, "The TTL must be between 0 and 255.", Group, "5000", "256");

		ExitsWith("MulticastReceiver", 0, "Usage: MCReceive <Multicast IP> <Multicast Port> <Unicast IP of Source>", Group);
		ExitsWith("MulticastReceiver", 0, "That IP Address is not valid", "x", "5000", Source);
		ExitsWith("MulticastReceiver", 0, "The port must be between 1024 and 65534", Group, "1023", Source);
		ExitsWith("MulticastReceiver", 0, "Is not a valid IP Address for your source.", Group, "5000", "x");

		ExitsWith("MCReceive", 1, "Usage: MCReceive <Multicast IP> <Source Unicast IP> <Multicast Port>");
		ExitsWith("MCReceive", 1, "That IP Address is not valid", "x", Source, "5000");
		ExitsWith("MCReceive", 1, "Port must be between 1024 and 65535", Group, Source, "65536");
	}

	/// <summary>
	/// The checks make sure the program ended by itself before it began listening or prompting.
	/// </summary>
	private static void ExitsWith(string program, int code, string message, params string[] args)
	{
		using var run = new RunningProgram(program, args);
		Assert.Equal(code, run.Exit());
		Assert.Contains(message, run.Output);
		Assert.DoesNotContain("Listening", run.Output);
		Assert.DoesNotContain("Begin typing", run.Output);
	}
}
