// Stand-in for 2D Toolkit's text mesh: Commit shows the text on the console when it has changed.
using UnityEngine;

public class tk2dTextMesh : MonoBehaviour {
	public string text = "";
	private string shown = "";

	public void Commit () {
		if (text != shown) Debug.Log (name + ": " + text);
		shown = text;
	}
}
