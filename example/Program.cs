// The start: does the host's part. It builds the two scenes, steps the engine every 40 ms and hands it each typed line.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public static class Program {

	public static void Main (string[] args){
		// The first command-line argument, if given, replaces the default broadcast address; the
		// scenes must be registered before LoadLevel looks one up by name.
		registerScenes (args.Length > 0 ? args[0] : "127.255.255.255");
		Application.LoadLevel ("MultiplayerScene");
		ConcurrentQueue<string> lines = new ConcurrentQueue<string> ();
		// Console.ReadLine blocks, so reading runs on its own task and hands lines over through
		// the queue, and only this thread touches the engine.
		Task reading = Task.Run (() => {
			string line;
			while ((line = Console.ReadLine ()) != null) lines.Enqueue (line);
		});
		// The loop ends only once input has closed and every queued line has been typed, so lines
		// sent just before the end of input still take effect.
		while (!reading.IsCompleted || !lines.IsEmpty) {
			while (lines.TryDequeue (out string line)) Engine.type (line);
			Engine.step (0.04f);
			Thread.Sleep (40);
		}
	}

	public static void registerScenes (string broadcastAddress){
		// Scenes are builders that Application.LoadLevel runs; the lambda keeps the address, so a
		// reload rebuilds with the same one.
		Engine.scenes["MultiplayerScene"] = () => buildMultiplayerScene (broadcastAddress);
		Engine.scenes["TalkingScene1"] = () => new GameObject ("Talker").AddComponent<AudioSource> ().gameObject.AddComponent<RecordOnGain> ();
	}

	//art is left blank: the prefabs, the effect and the sound are empty objects
	static void buildMultiplayerScene (string broadcastAddress){
		GameObject main = new GameObject ("Main");
		// NetworkControler passes packets on through SendMessage on its own object, so
		// MultiplayerControler must sit on that same object to receive them.
		main.AddComponent<NetworkControler> ().broadcastAddress = broadcastAddress;
		MultiplayerControler mc = main.AddComponent<MultiplayerControler> ();
		mc.mainObj = main;
		mc.player = new GameObject ("Player");
		// btnResume counts as active only while menuPause is shown, because the stub's active
		// check walks up through the parents.
		mc.menuPause = add ("menuPause", null, false);
		add ("btnResume", mc.menuPause, true);
		mc.menuPlayerName = add ("menuPlayerName", null, false);
		mc.enemiesRoot = new GameObject ("enemiesRoot").transform;
		mc.candiesRoot = new GameObject ("candiesRoot").transform;
		mc.candiesPrefab = Array.ConvertAll (new[] { "banana", "swirl", "sugar", "citrus", "heart", "humbug", "candy" }, n => add (n, null, false));
		mc.collectEffectPrefab = new[] { add ("collectEffect", null, false) };
		GameObject enemie = add ("enemie", null, false);
		enemie.AddComponent<Animator> ();
		// EnemyManager reads the Animator from its own object, so both go on the enemy template.
		mc.enemiePrefab = enemie.AddComponent<EnemyManager> ().transform;
		mc.soundCollect = new GameObject ("soundCollect").AddComponent<AudioSource> ();
		mc.joystick = new GameObject ("joystick").AddComponent<EasyJoystick> ();
		mc.joystick.target = mc.player.transform;
		mc.txtPlayerName = new GameObject ("txtPlayerName").AddComponent<tk2dTextMesh> ();
		mc.txtPlayerScore = new GameObject ("txtPlayerScore").AddComponent<tk2dTextMesh> ();
		mc.hudText = new GameObject ("hudText").transform;
		for (int i = 1; i < 11; i++) {
			foreach (string label in new[] { "txtScoreTitle", "txtScorePoints" }) {
				// This makes ten rows of title and points, each with a Renderer whose enabled flag
				// tells shown rows from hidden ones.
				add (label + i, mc.hudText.gameObject, true).AddComponent<tk2dTextMesh> ().gameObject.AddComponent<Renderer> ();
			}
		}
	}

	static GameObject add (string name, GameObject parent, bool active){
		GameObject o = new GameObject (name);
		o.transform.parent = parent?.transform;
		o.SetActive (active);
		return o;
	}
}
