// Stand-in for EasyTouch's joystick: the message "move X Z" puts the transform it drives at X, Z while it is activated.
using UnityEngine;

public class EasyJoystick : MonoBehaviour {
	public bool isActivated = true;
	public Transform target;

	void move (string xz) {
		if (!isActivated) return;
		string[] v = xz.Split (' ');
		target.position = new Vector3 (float.Parse (v[0]), target.position.y, float.Parse (v[1]));
	}
}
