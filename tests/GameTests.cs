/*
 * Runs the multiplayer scene through the stub engine as a player would, sending lines through
 * Engine.type and time through steps of 0.04 s. A UDP peer bound to the game's port with address
 * reuse reads the game's broadcasts and sends packets in as other players with ids 77 and 78. The
 * constructor gives each test a fresh PlayerPrefs file, a captured console and a culture that
 * writes decimal commas, then loads the scene.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

// The game as the start builds it, stepped and typed to as a player would, with a peer on a loopback port of its own,
// on a device whose culture writes decimals with a comma.
public class GameTests : IDisposable {
	const int port = 25101;
	StringWriter console = new StringWriter ();
	UdpClient peer = new UdpClient ();
	MultiplayerControler mc;

	public GameTests (){
		PlayerPrefs.path = Path.GetTempFileName ();
		CultureInfo.CurrentCulture = new CultureInfo ("de-DE");
		Console.SetOut (console);
		peer.Client.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		peer.Client.Bind (new IPEndPoint (IPAddress.Any, port));
		peer.EnableBroadcast = true;
		Program.registerScenes ("127.255.255.255");
		start ();
	}

	public void Dispose () => peer.Dispose ();

	void start (){
		// LoadLevel drops earlier objects and pending invokes, but Time.time keeps counting on
		// from before.
		Application.LoadLevel ("MultiplayerScene");
		// The port is set before the first step, because NetworkControler binds its socket in
		// Start, which that step runs.
		GameObject.Find ("Main").GetComponent<NetworkControler> ().port = port;
		//off the candies' strip, so that none is picked up by chance
		Engine.step (0.04f);
		Engine.type ("move 9 0");
		mc = GameObject.Find ("Main").GetComponent<MultiplayerControler> ();
	}

	void run (float seconds){
		// This steps until the time is covered, rounding up, so run (0.1f) makes three steps, or
		// 0.12 s.
		for (int i = 0; i < seconds / 0.04f; i++) Engine.step (0.04f);
	}

	void enterName (string name){
		// The typed line becomes the name only if the game has opened the keyboard within these
		// 3.1 s; otherwise it goes out as a message or a key.
		run (3.1f);
		Engine.type (name);
		run (0.1f);
	}

	void send (string msg){
		byte[] data = Encoding.UTF8.GetBytes (msg);
		peer.Send (data, data.Length, "127.255.255.255", port);
		run (0.1f);
	}

	string[] sent (){
		IPEndPoint from = null;
		string all = "";
		while (peer.Available > 0) all += Encoding.UTF8.GetString (peer.Receive (ref from)) + "\n";
		// Only the game's own packets are kept, and those of any other id are dropped.
		return all.Split ('\n').Where (m => m.StartsWith (mc.id + ";")).ToArray ();
	}

	string row (int i) => mc.hudText.Find ("txtScoreTitle" + i).GetComponent<tk2dTextMesh> ().text + " " + mc.hudText.Find ("txtScorePoints" + i).GetComponent<tk2dTextMesh> ().text;

	[Fact]
	public void nameIsCutSavedAndOfferedAtNextStart (){
		enterName ("Bartholomew");
		// Eleven letters come back as ten, both in the label and in the saved preferences.
		Assert.Equal ("Bartholome", mc.txtPlayerName.text);
		Assert.Equal ("Bartholome", PlayerPrefs.GetString ("PLAYER_NAME", null));
		start ();
		run (3.1f);
		Assert.Equal ("Bartholome", mc.txtPlayerName.text);
		Assert.True (mc.menuPlayerName.activeSelf);
		// An empty name is saved as Player.
		Engine.type ("");
		run (0.1f);
		Assert.Equal ("Player", PlayerPrefs.GetString ("PLAYER_NAME", null));
		start ();
		enterName ("Escape");
		Assert.False (mc.menuPlayerName.activeSelf);
		Engine.type ("btnPause");
		Assert.False (mc.menuPause.activeSelf);
	}

	[Fact]
	public void pauseAndResumeOnceNamed (){
		Engine.type ("btnPause");
		Assert.False (mc.menuPause.activeSelf);
		enterName ("Ann");
		// Keys are read in the next step's Update and cleared after it, so each Escape needs a
		// step before the check, while typed messages such as btnPause act at once.
		Engine.type ("Escape");
		run (0.04f);
		Assert.True (mc.menuPause.activeSelf);
		Assert.False (mc.joystick.isActivated);
		Engine.type ("Escape");
		run (0.04f);
		Assert.False (mc.menuPause.activeSelf);
		Engine.type ("btnPause");
		Assert.True (mc.menuPause.activeSelf);
		Engine.type ("btnResume");
		Assert.False (mc.menuPause.activeSelf);
		Assert.True (mc.joystick.isActivated);
	}

	[Fact]
	public void sendsPositionRotationScoreAndName (){
		enterName ("Ann");
		Engine.type ("SetPlayerAnim 4");
		Engine.type ("move 1 20");
		run (10);
		string[] packets = sent ();
		// The dot is expected even under the comma culture, so the numbers must be written
		// invariantly.
		Assert.Contains (mc.id + ";0;1;0.32;20;0;4", packets);
		Assert.Contains (mc.id + ";1;0;" + mc.player.transform.eulerAngles.y.ToString (CultureInfo.InvariantCulture) + ";0", packets);
		Assert.Contains (mc.id + ";6;0;Ann", packets);
	}

	[Fact]
	public void receivesEnemiesAndCandies (){
		enterName ("Ann");
		// EnemyManager's first sync has no earlier one, so syncDelay is 0, t is 1 and the enemy
		// stands at its destination at once, which the exact position check below needs.
		send ("77;0;1.5;0;5;3;2");
		send ("77;6;3;Zed");
		EnemyManager enemy = mc.enemiesRoot.Find ("Enemy77").GetComponent<EnemyManager> ();
		Assert.Equal (new Vector3 (1.5f, 0, 5) + " 3 Zed", enemy.transform.position + " " + enemy.score + " " + enemy.enemyName);
		enemy.gameObject.SetActive (false);
		send ("77;0;2;0;5;4;2");
		Assert.Equal ("True 4", enemy.gameObject.activeSelf + " " + enemy.score);
		Assert.Single (sent (), m => m.Split (';')[1] == "2");
		Assert.Equal (1, mc.candiesRoot.childCount);
		send ("77;2;0;1;40;1;Zed_c1");
		Assert.True (GameObject.Find ("Zed_c1"));
		send ("77;3;0;1;40;Zed_c1");
		// A packet carrying the game's own id is filtered out by NetworkControler.
		send (mc.id + ";2;0;1;40;1;Own_c1");
		// A bare id must not raise an exception, because the stub logs the exception's type name
		// and the console check below would catch it.
		send ("77");
		Assert.Equal (1, mc.candiesRoot.childCount);
		Assert.DoesNotContain ("Exception", console.ToString ());
	}

	[Fact]
	public void collectsCandyOnIt (){
		enterName ("Ann");
		send ("77;0;1;0;5;0;0");
		sent ();
		Transform candy = mc.candiesRoot.GetChild (0);
		string candyName = candy.name;
		// The position is written here and parsed by the joystick with the same comma culture.
		Engine.type ("move " + candy.position.x + " " + candy.position.z);
		Engine.step (0.04f);
		Assert.Equal ("1", mc.txtPlayerScore.text);
		Assert.Contains (sent (), m => m.Split (';')[1] == "3" && m.EndsWith (";" + candyName));
		Assert.False (candy.gameObject);
		Assert.Equal (1, mc.candiesRoot.childCount);
	}

	[Fact]
	public void leaderboardIsSortedAndHidesUnusedRows (){
		enterName ("Ann");
		send ("77;0;1;0;5;3;0");
		send ("77;6;3;Zed");
		send ("78;0;1;0;5;7;0");
		send ("78;6;7;Yan");
		run (1);
		// Rows run from the highest score down, with the local player included.
		Assert.Equal (new[] { "Yan 7", "Zed 3", "Ann 0" }, new[] { row (1), row (2), row (3) });
		Assert.True (mc.hudText.Find ("txtScorePoints3").gameObject.renderer.enabled);
		Assert.False (mc.hudText.Find ("txtScoreTitle4").gameObject.renderer.enabled);
	}

	[Fact]
	public void gameEndsAtThirtyForEnemyOrPlayer (){
		for (int player = 0; player < 2; player++) {
			start ();
			enterName ("Ann");
			if (player == 1) mc.playerScore = 30;
			else send ("77;0;1;0;5;30;0");
			run (1.1f);
			// Once the game has ended, typing btnResume must leave the menu open.
			Engine.type ("btnResume");
			Assert.True (mc.menuPause.activeSelf);
			Assert.False (mc.menuPause.transform.Find ("btnResume").gameObject.activeSelf);
			Assert.False (mc.joystick.isActivated);
		}
	}

	[Fact]
	public void exitLeadsToTalkingSceneThatPlaysTheRecording (){
		Engine.type ("btnExitGame");
		run (0.1f);
		Assert.Null (GameObject.Find ("Main"));
		Assert.Equal (44100, GameObject.Find ("Talker").GetComponent<AudioSource> ().clip.frequency);
		Engine.type ("PlaySound");
		// The log must show the microphone stopping just before the recording plays.
		Assert.EndsWith ("microphone stops\nTalker plays microphone\n", console.ToString ());
	}
}
