/*
 * Shows a translucent chat window over the game that joins one channel through an Irc client and
 * sends what the player types. Start sets the collapsed layout, restores or creates the name kept
 * in PlayerPrefs and wires the callbacks. Update pumps the client and latches Return. OnGUI uses
 * that latch, draws the window and tweens its opacity and size when the text field gains or loses
 * focus.
 */
using UnityEngine;
using System;

public class IrcChat : MonoBehaviour {

	public GUISkin skin;
	Irc irc;
	string text = string.Empty;
	string messages = string.Empty;
	Color guiColor = new Color(1, 1, 1, 0.75f);
	Rect rect;
	bool focused;
	bool firstTime = true;
	bool usernameEnter;
	/// <summary>
	/// Set in Update and cleared at the end of OnGUI, so a Return seen by Input still reaches the
	/// send logic.
	/// </summary>
	bool enterPressed;
	string userName {
		get {
			return PlayerPrefs.GetString("irc-username", string.Empty);
		}
		set {
			PlayerPrefs.SetString("irc-username", value);
		}
	}

	void Start() {
		if (!Security.PrefetchSocketPolicy("203.0.113.10", 8888, 3000)) {
			print("policy socket address failed to connect");
		}
		
		rect = new Rect(Screen.width*0.02f, Screen.height*0.4f-Screen.width*0.02f, Screen.width*0.35f, Screen.height*0.6f);
		// Starts collapsed with only a strip near the bottom showing; the focus tweens move this
		// edge between here and the top set above.
		rect.yMin = Screen.height*0.92f-Screen.width*0.02f;
		skin.box.fixedHeight = Screen.height*0.1f-Screen.width*0.02f;
		
		if (userName.Length == 0) {
			userName = "Guest" + UnityEngine.Random.Range(1, 100000);
		}
		irc = new Irc();
		irc.host = "chat.example";
		irc.port = 6678;
		irc.channel = "#Trivia";
		irc.user = userName;
		irc.ircNick = userName;
		irc.onConnect = () => {
		};
		irc.onDisconnect = () => {
			// Every disconnect schedules another Connect after a delay of 5.
			this.Delay(5, () => {
				irc.Connect();
			}).Start();
		};	

		irc.onPm = (user, msg) => {

		};
		irc.onMessage = msg => {
			messages = messages + "\n" + msg;
			// Past 100 characters, walks back up to 50 line breaks and keeps the text from there.
			// With 60 lines, n lands on the 50th break from the end. With 50 or fewer lines, it
			// reaches the leading break at index 0 and nothing is cut.
			if (messages.Length > 100) {
				var n = messages.Length - 1;
				for (int i = 0; n > 0 && i < 50; i++) {
					n = messages.LastIndexOf('\n', n-1);
				}
				if (n > 0)
					messages = messages.Substring(n);
			}
		};

		irc.Connect();
	}

	void Update() {
		if (Input.GetKeyDown(KeyCode.Return))
			enterPressed = true;
		if (irc != null)
			irc.Update();
	}

	/// <summary>
	/// An empty name is ignored and entry stays open. A changed name drops the connection and
	/// reconnects under the new nick after a delay of 1.
	/// </summary>
	void UsernameChanged() {
		if (userName.Length == 0)
			return;
		if (irc.user != userName) {
			irc.user = userName;
			irc.ircNick = userName;
			irc.Dispose();
			GKTween.Delay(1, irc.Connect).Start();
		}
		usernameEnter = false;
		firstTime = false;
		GUI.FocusControl("message");
	}

	void OnGUI() {
		if (irc != null) {
			// Both fields share the name "message", so usernameEnter decides whether Return
			// confirms the name or sends the line.
			if (enterPressed || Event.current.keyCode == KeyCode.Return) {
				if (GUI.GetNameOfFocusedControl() == "message") {
					if (usernameEnter) {
						UsernameChanged();
					}
					else if (text != string.Empty) {
						irc.SendIrcMessage(text);
						text = string.Empty;
					}
				}
			}
			GUI.skin = skin;
			var click = Event.current != null && Event.current.isMouse && Event.current.clickCount > 0 && rect.Contains(Event.current.mousePosition);

			GUI.Window(0, 
			           rect,
			           id => {
				GUI.color = guiColor;
				GUILayout.BeginVertical();
				GUILayout.Box(messages, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
				GUI.SetNextControlName("message");
				if (usernameEnter) {
					GUILayout.BeginHorizontal();
						GUILayout.Label("Username");
					userName = GUILayout.TextField(userName, 32, GUILayout.Width(Screen.width*0.14f));
					if (GUILayout.Button("Connect"))
						UsernameChanged();
					GUILayout.EndHorizontal();
				}
				else
					text = GUILayout.TextField(text, 256, GUILayout.ExpandWidth(true));
				GUILayout.EndVertical();
			},
			           new GUIContent()
			           );

			// The first click opens name entry once, then fades in and grows the window; stopping
			// the tag first cancels a collapse still running.
			if (click && !focused) {
				if (firstTime)
					usernameEnter = true;
				focused = true;
				GKTween.Stop("irc-gui-focus");
				GKTween.Value(0.5f, 0).From(
					guiColor.a).To(1)
					.OnUpdate(f => {guiColor.a = f;})
					.Tags("irc-gui-focus").Start();

				GKTween.Value(0.2f, 0).From(
					rect.yMin).To(Screen.height*0.4f-Screen.width*0.02f)
					.OnUpdate(f => {rect.yMin = f;})
					.Tags("irc-gui-focus").Start();

				GKTween.Value(0.2f, 0).From(
					skin.box.fixedHeight
					).To(Screen.height*0.568f-Screen.width*0.02f)
					.OnUpdate(f => {skin.box.fixedHeight = f;})
					.Tags("irc-gui-focus").Start();

				GUI.FocusControl("message");
			}
			else if (focused) {
				// Collapses back to 0.75 opacity once focus leaves the field.
				if (GUI.GetNameOfFocusedControl() != "message") {
					focused = false;
					GKTween.Stop("irc-gui-focus");

					GKTween.Value(0.5f, 0).From(
						guiColor.a).To(0.75f)
						.OnUpdate(f => {guiColor.a = f;})
						.Tags("irc-gui-focus").Start();
				

					GKTween.Value(0.2f, 0).From(
						rect.yMin).To(Screen.height*0.92f-Screen.width*0.02f)
						.OnUpdate(f => {rect.yMin = f;})
						.Tags("irc-gui-focus").Start();

					GKTween.Value(0.2f, 0).From(
						skin.box.fixedHeight
						).To(Screen.height*0.1f-Screen.width*0.02f)
						.OnUpdate(f => {skin.box.fixedHeight = f;})
						.Tags("irc-gui-focus").Start();
				}
			}
		}
		enterPressed = false;
	}

}
