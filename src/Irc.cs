/*
 * Runs a minimal IRC client for one channel on a background thread and passes its events to the
 * caller through a queue. Connect starts the thread, which opens the TCP connection, sends NICK
 * and USER, then reads server lines and tests each against PING, names-list, private, channel,
 * part and join patterns. Display text is wrapped in color tags and queued, and Update runs one
 * queued action per call, so those callbacks run on whichever thread calls Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.IO;

public class Irc: IDisposable {
    public string user = "MyUserName";
    public string user2 = "localhost";
    public string about = "about";
    public string host = "irc.freenode.net";
    public int port = 6667;
    public string ircNick = "MyIrcNickName1";
    public string channel = "#unity3d";
    public string colorSystem = "aaffaa";
    public string colorError = "ffaaaa";
    public string colorUsername = "aaff00";
    /// <summary>
    /// Filled by the reader thread through OnMessage and OnPmMessage and emptied by Update; every
    /// access locks the list itself.
    /// </summary>
    private List<Action> actions = new List<Action> ();
    public string[] users { get; set; }
    public Action onConnect, onDisconnect;
    public Action<string, string> onPm;
    public Action<string> onMessage;
    Thread _thread;
    public bool success = false;
    private bool started = false, connected = false;
    /// <summary>
    /// The started flag makes repeated calls do nothing until Dispose or a read failure clears it.
    /// </summary>
    public void Connect() {
        if (started) {
            return;
        }
        started = true;
        users = new string[0];
        _thread = new Thread(StartThread);
        // A background thread does not keep the process alive after the other threads end.
        _thread.IsBackground = true;
        _thread.Start();
    }

    /// <summary>
    /// Clears started and success so that Connect can start a new session afterwards.
    /// </summary>
    public void Dispose() {
        if (_thread != null) {
            _thread.Abort();
        }
        _Disconnect();
        started = false;
        success = false;
     }

    /// <summary>
    /// Echoes locally before sending. For example, "hi" is written as "PRIVMSG #unity3d :hi" with
    /// the default channel.
    /// </summary>
    public void SendIrcMessage(string s) {
        if (connected) {
            OnMessage("<color=#" + colorUsername + ">" + ircNick + ":</color> " + s);
            Write("PRIVMSG " + channel + " :" + s);
        } else {
            OnMessage("<color=#" + colorError + ">Not Connected</color>");
        }
    }

    public void SendIrcPrivateMessage(string u, string s) {
        if (connected) {
            OnPmMessage(u, ircNick + ": " + s);
            Write("PRIVMSG " + u + " :" + s);
        } else {
            OnPmMessage(u, "<color=#" + colorError + ">Not Connected</color>");
        }
    }

    /// <summary>
    /// Resends the USER registration line with the current user, user2 and about values.
    /// </summary>
    public void UsernameChanged() {
        Write("USER " + user + " " + user2 + " server :" + about);
    }

    /// <summary>
    /// Takes at most one action, the oldest, per call. It runs the action after the lock is
    /// released, so the reader thread never waits on a callback.
    /// </summary>
    public void Update() {
        Action a = null;
        lock (actions) {
            if (actions.Count > 0) {
                a = actions[0];
                actions.RemoveAt(0);
            }
        }
        if (a != null) {
            a();
        }
    }

    private void StartThread() {
        try {
            _Connect();
            Write(string.Format("NICK {0}", ircNick));
            Write("USER " + user + " " + user2 + " server :" + about);
            while (connected) {
                string line = Read();
                // A null line means the stream has ended. Throwing sends control to the catch
                // block, which handles the disconnect.
                if (line == null || line == string.Empty) {
                    throw new Exception("string is null");
                } else if (Regex.Match(line, ":.+? 005").Success && success == false) {
                    Write("JOIN " + channel);
                    OnMessage("<color=#" + colorSystem + ">Connected</color>");
                    if (onConnect != null) {
                        onConnect();
                    }
                    success = true;
                }
                // Only the first matching branch handles a line. The private-message pattern must
                // come before the channel one, because the channel pattern also matches messages
                // addressed to this nick.
                Match match;
                if ((match = Regex.Match(line, @"PING \:(\S+)", RegexOptions.IgnoreCase)).Success){
                    // Returns the same token, so "PING :abc" is answered with "PONG :abc".
                    Write("PONG :" + match.Groups[1]);
                } else if ((match = Regex.Match(line, @"\:.+? 353 .+? = #(.+?) \:(.+)")).Success){
                    // For ":srv 353 me = #unity3d :@op bob", this adds "op" and "bob". The '@'
                    // prefix is trimmed, and Union drops names already in the list.
                    users = users.Union(match.Groups[2].Value.Trim().Split(' ').Select(a=>a.Trim('@'))).ToArray();
                    success = true;
                } else if ((match = Regex.Match(line, @"\:(.+?)!.*? PRIVMSG " + Regex.Escape(ircNick.Trim('@')) + " \\:(.*)")).Success){
                    OnPmMessage(match.Groups[1].Value, "<color=#" + colorUsername + ">" + match.Groups[1].Value + ":</color> " + match.Groups[2].Value);
                } else if ((match = Regex.Match(line, @"\:(.+?)!.*? PRIVMSG .*? \:(.*)")).Success){
                    OnMessage("<color=#" + colorUsername + ">" + match.Groups[1].Value + ":</color> " + match.Groups[2].Value);
                } else if ((match = Regex.Match(line, @"\:(.+?)!.*? PART")).Success){
                    users = users.Where(a=>a != match.Groups[1].Value).ToArray();
                    OnMessage("<color=#" + colorUsername + ">" + match.Groups[1].Value + "</color> leaved");
                } else if ((match = Regex.Match(line, @"\:(.+?)!.*? JOIN")).Success){
                    users = users.Union(new string[]{match.Groups[1].Value}).ToArray();
                    OnMessage("<color=#" + colorUsername + ">" + match.Groups[1].Value + "</color> joined");
                }
            }
        } catch (Exception e) {
            // This catches any failure from connecting, reading or writing. It clears started so
            // that Connect works again, and onDisconnect runs on the reader thread.
            UnityEngine.Debug.Log(e);
            started = success = false;
            OnMessage("<color=#" + colorError + ">Disconnected</color>");
            if (onDisconnect != null) {
                onDisconnect();
            }
        }
    }

    private void OnMessage(string m) {
        lock (actions) {
            actions.Add(() => {
                if (onMessage != null) {
                    onMessage(m);
                }
            });
        }
    }

    private void OnPmMessage(string u, string s) {
        lock (actions) {
            actions.Add(() => {
                if (onPm != null) {
                    onPm(u, s);
                }
            });
        }
    }
    TcpClient _client;
    StreamReader _reader;
    StreamWriter _writer;
    /// <summary>
    /// Sets connected only after both streams exist, because the read loop depends on that flag.
    /// AutoFlush sends each Write at once.
    /// </summary>
    private void _Connect() {
        _client = new TcpClient(host, port);
        _reader = new StreamReader(_client.GetStream());
        _writer = new StreamWriter(_client.GetStream());
        _writer.AutoFlush = true;
        connected = true;
    }
    private void _Disconnect() {
        connected = false;
        if (_client != null) {
            _client.Close();
        }
    }
    private string Read() {
        return _reader.ReadLine();
    }
    /// <summary>
    /// IRC lines end with CRLF.
    /// </summary>
    private void Write(string s) {
        _writer.Write(s + "\r\n");
    }
}
