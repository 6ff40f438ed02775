/*
 * Tests the chat in two ways. The first test drives the game through PlayerSession.Run against the
 * IRC server on port 6678, while a raw TCP client joins the same channel, reacts to the game's
 * join and message, and records every line it gets. The server traffic and the chat window's
 * listing are then checked, in order. The second test plays the server itself and takes Irc
 * through two connect-and-drop rounds. It checks registration, the join after the welcome, PONG
 * replies, and what reaches onMessage and onPm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// J23: the chat window against the IRC server (127.0.0.1:6678, started as .ci/run does), with a
// second client in the test; and Irc's line handling against a server played by the test.
public class ChatTests
{
	[Fact]
	public async Task ChatJoinsUnderTheEnteredNameSendsAndShowsOthers()
	{
		// The random suffix gives each run its own nicknames and message text, so lines from other
		// clients on the shared server cannot match.
		int seed = new Random().Next(1000, 1000000);
		string nick = "Tester" + seed, other = "Other" + seed;
		var seen = new List<string>();
		var client = new TcpClient("127.0.0.1", 6678);
		var reader = Task.Run(() =>
		{
			try
			{
				var r = new StreamReader(client.GetStream());
				var w = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
				w.WriteLine("NICK " + other);
				w.WriteLine("USER o o server :o");
				w.WriteLine("JOIN #Trivia");
				for (string l; (l = r.ReadLine()) != null; )
				{
					lock (seen) seen.Add(l);
					// When the game's nick joins, this client parts and rejoins, which yields the
					// expected "leaved" and "joined" lines.
					if (l.StartsWith(":" + nick + "!") && l.Contains(" JOIN "))
					{
						// Leaves and comes back, so the chat window sees both.
						w.WriteLine("PART #Trivia");
						w.WriteLine("JOIN #Trivia");
					}
					// Answering, then parting, produces the last two expected window lines.
					if (l.EndsWith("PRIVMSG #Trivia :hello " + seed))
					{
						w.WriteLine("PRIVMSG #Trivia :hi " + nick);
						w.WriteLine("PART #Trivia");
					}
				}
			}
			catch (IOException) { }
			catch (ObjectDisposedException) { }
		});
		string output;
		try
		{
			// The window's strip is at 20,20 358x61; a tap there opens name entry.
			output = PlayerSession.Run("wait 3; tap 100,50; type " + nick + "; key return; wait 4; type hello " + seed + "; key return; wait 2; screen", seed: seed);
		}
		finally
		{
			// Closing the socket ends the reader's ReadLine loop, by null or by one of the caught
			// exceptions.
			client.Close();
		}
		await Task.WhenAny(reader, Task.Delay(5000));
		// The reader may still be running if the five-second wait timed out, so the list is read
		// under the same lock.
		lock (seen)
		{
			Assert.Contains(seen, l => l.StartsWith(":" + nick + "!") && l.EndsWith("JOIN :#Trivia"));
			Assert.Contains(seen, l => l.StartsWith(":" + nick + "!") && l.EndsWith("PRIVMSG #Trivia :hello " + seed));
		}
		var chat = output.Split('\n').Select(l => l.Trim()).SkipWhile(l => !l.StartsWith("Window ")).ToList();
		Assert.True(chat.Count > 0, output);
		var shown = new[] { "Connected", nick + " joined", other + " leaved", other + " joined", nick + ": hello " + seed, other + ": hi " + nick, other + " leaved" };
		// Each expected line must come after the previous one. If "Disconnected" is missing, at is
		// -1 and the search starts at 0. The second "leaved" needs a later, distinct line.
		int at = chat.IndexOf("Disconnected");
		foreach (var s in shown)
		{
			int next = chat.IndexOf(s, at + 1);
			Assert.True(next > at, "no \"" + s + "\" after line " + at + " in:\n" + string.Join("\n", chat));
			at = next;
		}
	}

	[Fact]
	public async Task IrcAnswersPingRoutesPrivateMessagesAndRejoinsAfterADrop()
	{
		// Port 0 lets the system pick a free port, which is read back for Irc.
		var server = new TcpListener(IPAddress.Loopback, 0);
		server.Start();
		var messages = new List<string>();
		var pms = new List<string>();
		var dropped = new ManualResetEventSlim();
		var irc = new Irc { host = "127.0.0.1", port = ((IPEndPoint)server.LocalEndpoint).Port, channel = "#Trivia", user = "me", ircNick = "me",
			onMessage = messages.Add, onPm = (u, s) => pms.Add(u + "|" + s), onDisconnect = dropped.Set };
		try
		{
			for (int round = 0; round < 2; round++)
			{
				// After the drop, Connect starts over: registers, joins again on the welcome.
				irc.Connect();
				var accept = server.AcceptTcpClientAsync();
				Assert.True(await Task.WhenAny(accept, Task.Delay(5000)) == accept, "no connection in round " + round);
				using (var c = accept.Result)
				{
					// Without a timeout, a missing line from Irc would hang ReadLine instead of
					// failing.
					c.ReceiveTimeout = 5000;
					var r = new StreamReader(c.GetStream());
					var w = new StreamWriter(c.GetStream()) { AutoFlush = true };
					Assert.Equal("NICK me", r.ReadLine());
					Assert.StartsWith("USER me ", r.ReadLine());
					w.Write(":srv 001 me :Welcome\r\n:srv 005 me CHANTYPES=# :are supported\r\n");
					Assert.Equal("JOIN #Trivia", r.ReadLine());
					w.Write("PING :irc.srv.example\r\n");
					Assert.Equal("PONG :irc.srv.example", r.ReadLine());
					w.Write(":bob!b@h PRIVMSG me :psst\r\n");
				}
				Assert.True(dropped.Wait(5000));
				// Resetting lets round two wait for its own drop.
				dropped.Reset();
			}
		}
		finally
		{
			server.Stop();
			irc.Dispose();
		}
		for (int i = 0; i < 20; i++) irc.Update();
		// Each message is wrapped in tags. Text between the first '>' and the next '<' is kept, so
		// "<color=x>Connected</color>" gives "Connected".
		Assert.Equal(new[] { "Connected", "Disconnected", "Connected", "Disconnected" }, messages.Select(m => m.Split('>')[1].Split('<')[0]));
		Assert.Equal(new[] { "bob|<color=#aaff00>bob:</color> psst", "bob|<color=#aaff00>bob:</color> psst" }, pms);
	}
}
