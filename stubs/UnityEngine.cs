// Stand-in for the Unity engine: only what the game's scripts call, and a loop (Engine) that the start and the tests step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {

	public class Object {
		internal bool dead = false;
		public virtual string name { get; set; }

		public static implicit operator bool (Object o) => o != null && !o.dead;

		public static Object Instantiate (Object original, Vector3 position, Quaternion rotation) {
			GameObject o = original as GameObject ?? ((Component)original).gameObject;
			GameObject copy = clone (o);
			copy.transform.position = position;
			copy.transform.rotation = rotation;
			// Every copy is switched on, even one made from an inactive template, whereas Unity's
			// copy keeps the original's active state.
			copy.SetActive (true);
			Engine.born.Add (copy);
			return original is GameObject ? copy : copy.components[o.components.IndexOf ((Component)original)];
		}

		static GameObject clone (GameObject o) {
			GameObject copy = new GameObject (o.name);
			copy.SetActive (o.activeSelf);
			copy.transform.localScale = o.transform.localScale;
			foreach (Component c in o.components.Skip (1)) {
				Component c2 = (Component)c.MemberwiseClone ();
				c2.gameObject = copy;
				if (c2 is MonoBehaviour b) b.started = false;
				copy.components.Add (c2);
			}
			foreach (Transform child in o.transform.children) clone (child.gameObject).transform.parent = copy.transform;
			return copy;
		}

		public static void Destroy (GameObject o) {
			Debug.Log ("- " + o.name);
			o.transform.parent = null;
			// The object and its children are marked dead at once, so they test false and
			// GameObject.Find skips them within this step; Unity destroys them only after the
			// current Update loop.
			remove (o);
		}

		static void remove (GameObject o) {
			o.dead = true;
			GameObject.all.Remove (o);
			foreach (Transform child in o.transform.children) remove (child.gameObject);
		}
	}

	public class GameObject : Object {
		internal static List<GameObject> all = new List<GameObject> ();
		internal List<Component> components = new List<Component> ();
		public Transform transform;
		public bool activeSelf { get; private set; } = true;

		public GameObject (string name) {
			this.name = name;
			transform = AddComponent<Transform> ();
			all.Add (this);
		}

		internal bool active => !dead && activeSelf && (transform.parent == null || transform.parent.gameObject.active);
		public GameObject gameObject => this;
		public Renderer renderer => GetComponent<Renderer> ();
		/// <summary>
		/// Only the flag changes here, and no OnEnable or OnDisable runs, though Unity would call
		/// them.
		/// </summary>
		public void SetActive (bool value) => activeSelf = value;

		public T AddComponent<T> () where T : Component, new () {
			// No Awake runs here; Unity calls it as the component is added to an active object.
			T c = new T { gameObject = this };
			components.Add (c);
			return c;
		}

		public T GetComponent<T> () where T : Component => components.OfType<T> ().FirstOrDefault ();
		public Component GetComponent (string type) => components.Find (c => c.GetType ().Name == type);
		public static GameObject Find (string name) => all.Find (o => o.active && o.name == name);

		public void SendMessage (string method, object value) {
			foreach (MonoBehaviour b in components.OfType<MonoBehaviour> ().ToArray ()) Engine.call (b, method, value);
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T> () where T : Component => gameObject.GetComponent<T> ();
		public Component GetComponent (string type) => gameObject.GetComponent (type);

		public T[] GetComponentsInChildren<T> () where T : Component {
			if (!gameObject.active) return new T[0];
			return gameObject.components.OfType<T> ().Concat (transform.children.SelectMany (c => c.GetComponentsInChildren<T> ())).ToArray ();
		}
	}

	public class Transform : Component {
		internal List<Transform> children = new List<Transform> ();
		private Transform up = null;
		public Vector3 position;
		public Quaternion rotation = Quaternion.identity;
		public Vector3 localScale = new Vector3 (1, 1, 1);
		/// <summary>
		/// Local and world values share one field whatever the parent, while in Unity the local
		/// ones are relative to the parent.
		/// </summary>
		public Vector3 localPosition { get => position; set => position = value; }
		public Quaternion localRotation { get => rotation; set => rotation = value; }
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation.eulerAngles = value; }
		public int childCount => children.Count;
		public int GetChildCount () => children.Count;
		public Transform GetChild (int i) => children[i];
		public Transform Find (string name) => children.Find (c => c.name == name);
		public Transform FindChild (string name) => Find (name);

		public Transform parent {
			get => up;
			set { up?.children.Remove (this); up = value; value?.children.Add (this); }
		}

		public void LookAt (Vector3 point) {
			// This turns only about the vertical axis, whereas Unity's LookAt also tilts toward a
			// point above or below.
			eulerAngles = new Vector3 (0, (float)(Math.Atan2 (point.x - position.x, point.z - position.z) * 180 / Math.PI), 0);
		}
	}

	public class MonoBehaviour : Component {
		internal bool started = false;
		public void Invoke (string method, float time) => Engine.invokes.Add ((this, method, Time.time + time, 0));
		public void InvokeRepeating (string method, float time, float rate) => Engine.invokes.Add ((this, method, Time.time + time, rate));
	}

	public class Renderer : Component {
		public bool enabled = true;
	}

	// The clips are art: the enemy's animation id has nowhere to go.
	public class Animator : Component {
		public void SetInteger (string name, int value) { }
	}

	// Sound is a device here: clips hold no samples, and playing one says so on the console.
	public class AudioSource : Component {
		public AudioClip clip;
		public void Play () => Debug.Log (name + " plays " + clip?.name);
	}

	public class AudioClip : Object {
		public float length;
		public int frequency;
	}

	public static class Microphone {
		public static void GetDeviceCaps (string device, out int minFreq, out int maxFreq) {
			minFreq = 0;
			maxFreq = 0;
		}

		public static AudioClip Start (string device, bool loop, int lengthSec, int frequency) {
			Debug.Log ("microphone records at " + frequency + " Hz");
			return new AudioClip { name = "microphone", length = lengthSec, frequency = frequency };
		}

		public static void End (string device) => Debug.Log ("microphone stops");
	}

	public struct Vector3 {
		public float x, y, z;
		public Vector3 (float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static float Distance (Vector3 a, Vector3 b) => (float)Math.Sqrt ((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

		public static Vector3 Lerp (Vector3 a, Vector3 b, float t) {
			t = Math.Clamp (t, 0, 1);
			return new Vector3 (a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}

		public override string ToString () => "(" + x.ToString ("F1") + ", " + y.ToString ("F1") + ", " + z.ToString ("F1") + ")";
	}

	// Keeps the Euler angles.
	public struct Quaternion {
		public Vector3 eulerAngles;
		public static Quaternion identity => new Quaternion ();
		public static Quaternion Lerp (Quaternion a, Quaternion b, float t) => new Quaternion { eulerAngles = Vector3.Lerp (a.eulerAngles, b.eulerAngles, t) };
	}

	public static class Random {
		static System.Random random = new System.Random ();
		public static int Range (int min, int max) => random.Next (min, max);
		public static float Range (float min, float max) => min + (float)random.NextDouble () * (max - min);
	}

	public static class Mathf {
		public static int Max (int a, int b) => Math.Max (a, b);
	}

	public static class Time {
		public static float time = 0.0f;
		public static float deltaTime = 0.0f;
	}

	public static class Debug {
		public static void Log (object message) => Console.WriteLine (message);
	}

	public static class PlayerPrefs {
		public static string path = "PlayerPrefs.txt";

		static Dictionary<string, string> read () => File.Exists (path) ? File.ReadAllLines (path).Select (l => l.Split ('=', 2)).ToDictionary (p => p[0], p => p[1]) : new Dictionary<string, string> ();

		public static string GetString (string key, string defaultValue) => read ().GetValueOrDefault (key, defaultValue);

		public static void SetString (string key, string value) {
			Dictionary<string, string> prefs = read ();
			prefs[key] = value;
			File.WriteAllLines (path, prefs.Select (p => p.Key + "=" + p.Value));
		}
	}

	public enum KeyCode { Escape }

	public static class Input {
		internal static KeyCode? key = null;
		public static bool GetKeyDown (KeyCode k) => key == k;
	}

	public enum TouchScreenKeyboardType { Default }

	public class TouchScreenKeyboard {
		internal static TouchScreenKeyboard open = null;
		public static bool hideInput = false;
		public string text;
		public bool done = false;
		public bool wasCanceled = false;

		public static TouchScreenKeyboard Open (string text, TouchScreenKeyboardType type, bool autocorrection, bool multiline) {
			Debug.Log ("Type a name (Escape cancels): " + text);
			return open = new TouchScreenKeyboard { text = text };
		}
	}

	public static class Application {
		public static void LoadLevel (string name) {
			foreach (GameObject o in GameObject.all) o.dead = true;
			GameObject.all.Clear ();
			Engine.invokes.Clear ();
			Engine.scenes[name] ();
		}
	}

	// The engine's loop, as the host runs it: steps of time, and the player's typed input.
	public static class Engine {
		public static Dictionary<string, Action> scenes = new Dictionary<string, Action> ();
		internal static List<(MonoBehaviour b, string method, float due, float rate)> invokes = new List<(MonoBehaviour, string, float, float)> ();
		internal static List<GameObject> born = new List<GameObject> ();

		public static void step (float seconds) {
			Time.deltaTime = seconds;
			Time.time += seconds;
			MonoBehaviour[] behaviours = GameObject.all.Where (o => o.active).SelectMany (o => o.components.OfType<MonoBehaviour> ()).ToArray ();
			foreach (MonoBehaviour b in behaviours) {
				if (!b.started && b.gameObject.active) {
					b.started = true;
					call (b, "Start", null);
				}
			}
			foreach (MonoBehaviour b in behaviours) {
				if (b.gameObject.active) call (b, "Update", null);
			}
			Input.key = null;
			for (int i = 0; i < invokes.Count; i++) {
				var v = invokes[i];
				if (v.due > Time.time) continue;
				if (v.rate > 0) invokes[i] = (v.b, v.method, v.due + v.rate, v.rate);
				else invokes.RemoveAt (i--);
				if (v.b.gameObject) call (v.b, v.method, null);
			}
			foreach (GameObject o in born) {
				if (o) Debug.Log ("+ " + o.name + " " + o.transform.position);
			}
			born.Clear ();
		}

		// While the keyboard is open the line is its text; else a key's name presses it; else "word rest" is sent to every object.
		public static void type (string line) {
			TouchScreenKeyboard k = TouchScreenKeyboard.open;
			if (k != null && !k.done) {
				k.wasCanceled = line == "Escape";
				if (!k.wasCanceled) k.text = line;
				k.done = true;
			} else if (Enum.IsDefined (typeof (KeyCode), line)) {
				Input.key = Enum.Parse<KeyCode> (line);
			} else {
				string[] words = line.Split (' ', 2);
				foreach (GameObject o in GameObject.all.ToArray ()) {
					if (o.active) o.SendMessage (words[0], words.Length > 1 ? words[1] : null);
				}
			}
		}

		// As the host does, an error in a script is logged and the game goes on.
		internal static void call (MonoBehaviour b, string method, object value) {
			MethodInfo m = b.GetType ().GetMethod (method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			try {
				// The argument is converted to the parameter's type with the current culture, so
				// the typed text "4" reaches an int parameter; Unity's SendMessage passes the
				// value as it is.
				m?.Invoke (b, m.GetParameters ().Length == 0 ? null : new[] { Convert.ChangeType (value, m.GetParameters ()[0].ParameterType) });
			} catch (Exception e) {
				e = e.InnerException ?? e;
				Debug.Log (e.GetType ().Name + ": " + e.Message);
			}
		}
	}
}
