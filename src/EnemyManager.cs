using UnityEngine;

public class EnemyManager : MonoBehaviour {

	public Vector3 destPos;
	public Quaternion destRotation = Quaternion.identity;
	public int score = 0;
	public string enemyName = "";

	//glides from where it stood to the last packet's place over the time between the last two packets
	private Vector3 startPos;
	private Quaternion startRotation;
	private float lastSync = 0.0f;
	private float syncDelay = 0.0f;

	public void updateSync (){
		syncDelay = lastSync > 0 ? Time.time - lastSync : 0.0f;
		lastSync = Time.time;
		startPos = transform.position;
		startRotation = transform.rotation;
	}

	void Update (){
		float t = syncDelay > 0 ? (Time.time - lastSync) / syncDelay : 1.0f;
		transform.position = Vector3.Lerp (startPos, destPos, t);
		transform.rotation = Quaternion.Lerp (startRotation, destRotation, t);
	}

	public void setNewAnimation (int id){
		GetComponent<Animator> ().SetInteger ("animID", id);
	}
}
