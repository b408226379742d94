/*
 * Runs the local side of a multiplayer candy-collecting round: it asks for a player name, places
 * the player, spawns candies, and broadcasts state as semicolon-separated text packets through
 * SendMessage on mainObj. Incoming packets arrive in parseIncomingMessage, where field 0 is read
 * as a sender id and field 1 as a message type; each sender id gets an enemy object under
 * enemiesRoot, created on first contact. Timers set in Start drive the flow: the name prompt after
 * 3 s, network sending after 10 s, and a leaderboard rebuild and end check every second. Candy
 * pickup is detected each frame by distance in UpdateCandiesRot, which also raises the score that
 * checkForEnd compares with maxScore.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Globalization;

public class MultiplayerControler : MonoBehaviour {

	//UI elements
	public GameObject player;
	public GameObject menuPause;
	//---------

	public GameObject menuPlayerName;
	public bool isPaused = false;
	private bool isNameEntered = false;
	private TouchScreenKeyboard keyboard = null;
	private string playerName = null;
	private List<string> enemyNames = new List<string>();

	public Transform enemiePrefab;
	public Transform enemiesRoot;
	public int playerScore = 0;
	private int playerAnimID=0;

	//candies
	public GameObject[] candiesPrefab;
	public Transform candiesRoot;
	//---------

	public GameObject[] collectEffectPrefab;

	public AudioSource soundCollect;

	public EasyJoystick joystick;

	public tk2dTextMesh txtPlayerName = null;
	public tk2dTextMesh txtPlayerScore = null;

	public int id = 0;

	public GameObject mainObj = null;

	//logging
	public int msgCount = 0;

	//updateList
	public ArrayList titems;

	public Transform hudText;

	public bool isEndReached=false;
	private int maxScore=30;

	void Start () {
		// Integer Random.Range excludes the upper bound, so id is 0..9999; mainObj receives it
		// through setId.
		id = UnityEngine.Random.Range (0, 10000);

		mainObj.SendMessage ("setId", id);
		playerName = PlayerPrefs.GetString ("PLAYER_NAME", "player");
		TouchScreenKeyboard.hideInput = true;
		// The name prompt opens after 3 s and network sending starts after 10 s, so names are
		// usually set before peers see this player.
		Invoke ("GetPlayerName", 3);

		// Random spawn with x in -2..2 and z in 10..60, then the player turns toward the point (0,
		// 0.32, 30).
		player.transform.localPosition = new Vector3 (UnityEngine.Random.Range (-2.0f, 2.0F), 0.32f, UnityEngine.Random.Range (10.0f, 60.0F));
		player.transform.LookAt(new Vector3 (0,0.32f,30.0f));

		Invoke ("StartMultiplayerGame", 10);

		titems = new ArrayList ();
		// Leaderboard refresh and end check both run once per second, starting after 1 s.
		InvokeRepeating ("updateList", 1, 1);
		InvokeRepeating ("checkForEnd", 1, 1);
	}

	//candie anim
	private float candiesRotation = 0.0f;
	//----------

	void Test1 (){

		string s = "123;2;0.0;1.0;10.0;2;Candie_c123";
		mainObj.SendMessage ("dataRecieved", s);

	}

	void Test2 (){

		string s = "123;3;0.0;1.0;10.0;Candie_c123";
		mainObj.SendMessage ("dataRecieved", s);

	}

	void GetPlayerName (){


		// The stored name is the keyboard's starting text; Update polls this keyboard each frame
		// until it is done.
		keyboard = TouchScreenKeyboard.Open (playerName, TouchScreenKeyboardType.Default, false, false);
		menuPlayerName.gameObject.SetActive (true);
	}

	void Update () {


		// While the keyboard is open, the live text is cut to 10 characters and shown. Cancelling
		// hides the menu without setting isNameEntered, so btnPause keeps refusing to pause.
		if (keyboard != null) {
			playerName = keyboard.text;
			if (playerName.Length > 10) {
				playerName = playerName.Substring (0, 10);
			}
			txtPlayerName.text = playerName;
			txtPlayerName.Commit ();

			if (keyboard.done && keyboard.wasCanceled) {
				menuPlayerName.gameObject.SetActive (false);
				keyboard = null;
			}

			// The keyboard != null test is needed because the cancel branch above may just have
			// cleared it.
			if (keyboard != null && keyboard.done && !keyboard.wasCanceled) {
				playerName = keyboard.text;

				keyboard = null;

				// An empty confirmed name becomes "Player"; the saved name is reused as starting
				// text next time.
				if (playerName == string.Empty) {
					playerName = "Player";
				}
				if (playerName.Length > 10) {
					playerName = playerName.Substring (0, 10);
				}

				Debug.Log ("User input is: " + playerName);


				PlayerPrefs.SetString ("PLAYER_NAME", playerName);
				isNameEntered = true;

				menuPlayerName.gameObject.SetActive (false);
			}
		}

		// checkForEnd recomputes isEndReached each second; while it is set, this block re-shows
		// the pause menu every frame with its resume button hidden, and btnResume refuses to act.
		if (isEndReached) { //----------GAME END
			joystick.isActivated=false;

			menuPause.gameObject.SetActive(true);

			GameObject btnResume;
			btnResume = menuPause.transform.Find ("btnResume").gameObject;
			btnResume.SetActive (false);

			Debug.Log("Game end!!!");
		}

		UpdateCandiesRot();

		if (Input.GetKeyDown (KeyCode.Escape)) { //call for pause manu
						
						if (isPaused == true) {
								btnResume ();
						} else {
								btnPause ();
						}
		}
		if (isPaused == true) {
			return;
		}
	}


	void btnPause (){
		
		if (isPaused) {
			return;
		}

		// Pausing is refused until a name has been confirmed.
		if (!isNameEntered) {
			return;
		}

		isPaused = true;
		menuPause.SetActive (true);
		joystick.isActivated=false;
	}

	void btnResume (){
		
		if (isEndReached) {
			return;
		}

		menuPause.SetActive (false);
		isPaused = false;
		joystick.isActivated=true;
	}

	void btnExitGame (){
		Application.LoadLevel ("TalkingScene1");
		
	}

	//-candies
	void addPlayerCandie (){
	
		// candieID is 0..Length-1. objName is, for example, "Ann_c4521" for player "Ann"; peers
		// use this name to find and remove the candy.
		int candieID = UnityEngine.Random.Range(0,candiesPrefab.Length);
		float xPos = UnityEngine.Random.Range(-2.5f,2.5f);
		float yPos = 1.0f;
		float zPos = UnityEngine.Random.Range(8.0f,67.0f);
		string objName = playerName+"_c"+UnityEngine.Random.Range(1000,90000);
		
		InitCandie (candieID,xPos, yPos, zPos ,objName);
		
		//send candie data to all
		string dataPacket = "2;"+xPos.ToString (CultureInfo.InvariantCulture)+";"+yPos.ToString (CultureInfo.InvariantCulture)+";"+zPos.ToString (CultureInfo.InvariantCulture)+";"+candieID+";"+objName;

		// Type 2 packet: 2;x;y;z;candieID;name. Receivers see it with the sender id in front, so
		// they read position from fields 2-4, the prefab index from 5 and the name from 6.
		// Invariant culture keeps '.' as the decimal point, matching the float.Parse calls on
		// receipt.
		mainObj.SendMessage("sendDataToAllWithId",dataPacket);

	}

	void InitCandie (int candieID,float xPos, float yPos, float zPos, string objName){


		GameObject candieClone;
		
		// The clone's name comes from the prefab, so the Contains checks below pick a shape by
		// prefab name; the first match wins.
		candieClone = (GameObject)Instantiate (candiesPrefab [candieID], new Vector3 (xPos, yPos, zPos), Quaternion.identity);
		
		
		float scaleBy = 1.0f;
		// Heart and humbug get scale 5, everything else scale 4; banana and citrus are tilted 90
		// degrees on x and heart -90.
		if (candieClone.name.Contains("bana")){
			scaleBy=4.0f;
			candieClone.transform.eulerAngles=new Vector3(90,0,0);
			candieClone.transform.localScale=new Vector3(scaleBy,scaleBy,scaleBy);
		}
		else if(candieClone.name.Contains("swirl")){
			scaleBy=4.0f;
			candieClone.transform.eulerAngles=new Vector3(0,0,0);
			candieClone.transform.localScale=new Vector3(scaleBy,scaleBy,scaleBy);
		}
		else if(candieClone.name.Contains("sugar")){
			scaleBy=4.0f;
			candieClone.transform.eulerAngles=new Vector3(0,0,0);
			candieClone.transform.localScale=new Vector3(scaleBy,scaleBy,scaleBy);
		}
		else if(candieClone.name.Contains("citrus")){
			scaleBy=4.0f;
			candieClone.transform.eulerAngles=new Vector3(90,0,0);
			candieClone.transform.localScale=new Vector3(scaleBy,scaleBy,scaleBy);
		}
		else if(candieClone.name.Contains("heart")){
			scaleBy=5.0f;
			candieClone.transform.eulerAngles=new Vector3(-90,0,0);
			candieClone.transform.localScale=new Vector3(scaleBy,scaleBy,scaleBy);
		}
		else if(candieClone.name.Contains("humbug")){
			scaleBy=5.0f;
			candieClone.transform.eulerAngles=new Vector3(0,0,0);
			candieClone.transform.localScale=new Vector3(scaleBy,scaleBy,scaleBy);
		}
		else{
			
			scaleBy=4.0f;
			
			candieClone.transform.eulerAngles=new Vector3(0,0,0);
			candieClone.transform.localScale=new Vector3(scaleBy,scaleBy,scaleBy);
		}
		
		// Parenting under candiesRoot puts the candy in the set that UpdateCandiesRot spins and
		// tests for pickup; the rename happens after the shape checks.
		candieClone.transform.parent=candiesRoot.transform;
		candieClone.name=objName;

	}

	/// <summary>
	/// Pickup radius, compared against localPosition values.
	/// </summary>
	private float maxDistanceToCandie = 1.1f;
	void UpdateCandiesRot () {
		
		// 60 degrees per second; the angle wraps to 0 once it passes 360.
		candiesRotation += Time.deltaTime * 60;
		if (candiesRotation > 360) candiesRotation = 0;
		
		GameObject o;
		float tDist;
		for(int i=0;i<candiesRoot.childCount;i++){
			o=candiesRoot.GetChild(i).gameObject;

			// Keeps each candy's x tilt from InitCandie, sets the shared y spin and zeroes z.
			o.transform.eulerAngles= new Vector3(o.transform.eulerAngles.x,candiesRotation,0.0f);

			tDist=Vector3.Distance(player.transform.localPosition,o.transform.localPosition);
			if(tDist<=maxDistanceToCandie){
				// Type 3 packet: 3;x;y;z;name. Receivers remove the candy by that name.
				string dataPacket = "3;"+o.transform.localPosition.x.ToString (CultureInfo.InvariantCulture)+";"+o.transform.localPosition.y.ToString (CultureInfo.InvariantCulture)+";"+o.transform.localPosition.z.ToString (CultureInfo.InvariantCulture)+";"+o.name;
				
				mainObj.SendMessage("sendDataToAllWithId",dataPacket);
				
				Instantiate(collectEffectPrefab[UnityEngine.Random.Range(0,collectEffectPrefab.Length)],player.transform.position,Quaternion.identity);
			
				soundCollect.Play();

				playerScore++;
				
				txtPlayerScore.text = string.Empty + playerScore;
				txtPlayerScore.Commit();

				Destroy(o);

				// A replacement candy is spawned and broadcast only when at least one enemy
				// exists.
				if(enemiesRoot.GetChildCount()>0){
					addPlayerCandie();
				}
				
				// At most one candy is collected per frame.
				break;
			}
		
		}
	}


	/// <summary>
	/// The parameter id shadows the field id; playerAnimID goes out in every type 0 packet.
	/// </summary>
	public void SetPlayerAnim (int id){
		this.playerAnimID = id;
	}

	void checkForEnd (){
	
		// The flag is cleared and re-derived from current scores: any leaderboard entry or the
		// local score reaching maxScore (30) sets it.
		isEndReached = false;
		for (int i=0; i<titems.Count; i++) {
			if((titems[i] as TableListItem).score>=maxScore){
				isEndReached = true;
			}
		}

		if (playerScore >= maxScore) {
			isEndReached = true;
		}
	}

	void StartMultiplayerGame (){

		// Position is sent every 0.04 s (25 per second), rotation every 0.1 s, and score and name
		// every second.
		InvokeRepeating ("sendPlayerPos", 0.1f, 0.04f);

		InvokeRepeating ("sendPlayerRot", 0.5f, 0.1f);

		InvokeRepeating ("sendPlayerHealthAndName", 1.0f, 1.0f);

	}

	void sendPlayerPos(){
	
		if(player==null)
			return;
		
		// Type 0 packet: 0;x;y;z;score;animID. With the sender id in front this gives the 7 fields
		// the receiver requires.
		String dataPacket = "0;" + player.transform.localPosition.x.ToString (CultureInfo.InvariantCulture) + ";" + player.transform.localPosition.y.ToString (CultureInfo.InvariantCulture) + ";" + player.transform.localPosition.z.ToString (CultureInfo.InvariantCulture) + ";" + playerScore + ";" + playerAnimID;

		mainObj.SendMessage("sendDataToAllWithId",dataPacket);
		
	}
	
	void sendPlayerRot(){
		
		if(player==null)
			return;
		
		// Type 1 packet carries the player's Euler angles x;y;z.
		String dataPacket = "1;" + player.transform.localRotation.eulerAngles.x.ToString (CultureInfo.InvariantCulture) + ";" + player.transform.localRotation.eulerAngles.y.ToString (CultureInfo.InvariantCulture) + ";" + player.transform.localRotation.eulerAngles.z.ToString (CultureInfo.InvariantCulture);

		mainObj.SendMessage("sendDataToAllWithId",dataPacket);
	
	}

	void sendPlayerHealthAndName(){
		
		if(player==null)
			return;
		
		// Type 6 packet: 6;score;name; the receiver reads only the name, at index 3.
		String dataPacket = "6;" + playerScore + ";" + playerName;
		
		mainObj.SendMessage("sendDataToAllWithId",dataPacket);
		
	}


	public void parseIncomingMessage(string msg){


		//-------------logging
		msgCount++;

		// ";"[0] is the char ';'. Example: "123;3;0.0;1.0;10.0;Candie_c123" gives sender "123",
		// type "3" and name "Candie_c123" at index 5, so that candy is removed.
		string [] receivedData = msg.Split(";"[0]);
		if (receivedData.Length < 2) {
			return;
		}
		
		// Type 7 only creates or refreshes the sender's enemy; none of its fields are read.
		if (receivedData [1] == "0" || receivedData [1] == "1" || receivedData [1] == "2" || receivedData [1] == "3" || receivedData [1] == "6"  || receivedData [1] == "7" ) {
			// A message from an unknown id creates its enemy object here.
			Transform tTran = getEnemy (receivedData [0]);
			if (tTran != null) {
					
					(tTran.GetComponent ("EnemyManager") as EnemyManager).updateSync ();
					
					if (receivedData [1] == "0" && receivedData.Length >= 7) {
						
						// Enemies that were deactivated come back on their next position update.
						if(!tTran.gameObject.activeSelf){
							tTran.gameObject.SetActive(true);
						}
						Vector3 tPos = new Vector3 (float.Parse (receivedData [2], CultureInfo.InvariantCulture),float.Parse (receivedData [3], CultureInfo.InvariantCulture) , float.Parse (receivedData [4], CultureInfo.InvariantCulture));
						(tTran.GetComponent ("EnemyManager") as EnemyManager).destPos = tPos;
						(tTran.GetComponent ("EnemyManager") as EnemyManager).score = int.Parse(receivedData[5]);
						(tTran.GetComponent ("EnemyManager") as EnemyManager).setNewAnimation(int.Parse(receivedData[6]));
					}

					if (receivedData [1] == "1" && receivedData.Length >= 5) {
						
						Quaternion tRot = Quaternion.identity;
						tRot.eulerAngles=new Vector3 (float.Parse (receivedData [2], CultureInfo.InvariantCulture), float.Parse (receivedData [3], CultureInfo.InvariantCulture), float.Parse (receivedData [4], CultureInfo.InvariantCulture));
						(tTran.GetComponent ("EnemyManager") as EnemyManager).destRotation = tRot;
					}

					if(receivedData[1]=="2" && receivedData.Length >= 7){
						int candieID = int.Parse(receivedData[5]);
						// The prefab index comes from another client, so it is range-checked
						// before use.
						if(candieID >= 0 && candieID < candiesPrefab.Length){
							InitCandie(candieID,float.Parse(receivedData[2], CultureInfo.InvariantCulture), float.Parse(receivedData[3], CultureInfo.InvariantCulture), float.Parse(receivedData[4], CultureInfo.InvariantCulture) ,receivedData[6]);
						}
					}

					if(receivedData[1]=="3" && receivedData.Length >= 6){
						

						// GameObject.Find searches the whole scene by name.
						GameObject candieOrig= GameObject.Find(receivedData[5]);
						
						if(candieOrig){
							Instantiate(collectEffectPrefab[UnityEngine.Random.Range(0,collectEffectPrefab.Length)],candieOrig.transform.position,Quaternion.identity);
							Destroy(candieOrig);
						}
					}

					if(receivedData[1]=="6" && receivedData.Length >= 4){
						(tTran.GetComponent ("EnemyManager") as EnemyManager).enemyName = receivedData[3];
					}
			}
		}


	}


	Transform getEnemy (string id){
		
		// Enemies are found by the child name "Enemy" + sender id.
		Transform ret = enemiesRoot.Find("Enemy"+id);
		
		// enemyNames stops an enemy from being created twice. If its object is later gone, Find
		// returns null, nothing is recreated, and that sender's messages are ignored.
		if (ret == null && !isEnemyAdded("Enemy"+id)) {
			enemyNames.Add("Enemy"+id);
			ret = Instantiate(enemiePrefab, new Vector3(0,0,0), Quaternion.identity) as Transform;
			ret.name = "Enemy"+id;

			ret.parent = enemiesRoot.transform;

			// Each newly seen opponent triggers a new candy broadcast.
			addPlayerCandie();
		}
		
		return ret;
		
	}

	private bool isEnemyAdded (string name){
	
		foreach (string name1 in enemyNames) {
			if(name1==name)
				return true;
		}
		return false;
	}


	/// <summary>
	/// Rebuild, then sort, then display; the labels must follow the sorted order.
	/// </summary>
	void updateList (){
		//updates the list
		initItemsList ();
		
		sortItems ();

		updateTextLabels ();
	}

	void initItemsList (){
		
		// The list is rebuilt from scratch each second, with the local player added first.
		titems.Clear();
		
		TableListItem titem = new TableListItem ();

		titem.itemName = playerName;
		titem.pos = 0;
		titem.score = playerScore;
		titems.Add (titem);

		// Called without arguments, GetComponentsInChildren skips inactive enemies, so they are
		// left off the board.
		EnemyManager[] enemyManagers = enemiesRoot.GetComponentsInChildren<EnemyManager> ();

		foreach (EnemyManager em in enemyManagers) {
			TableListItem titem2 = new TableListItem ();
			titem2.itemName = em.enemyName;
			titem2.pos = 0;
			titem2.score = em.score;
			titems.Add (titem2);
		}

	}

	void updateTextLabels (){
		
		GameObject lab;
		int j = 0;
		
		for (int i=0; i<titems.Count; i++) {
			j=i+1;
			// Label names are 1-based: row i uses txtScoreTitle(i+1) and txtScorePoints(i+1).
			lab = hudText.FindChild("txtScoreTitle"+j).gameObject;
			(lab.GetComponent("tk2dTextMesh") as tk2dTextMesh).text = (titems[i] as TableListItem).itemName;
			(lab.GetComponent("tk2dTextMesh") as tk2dTextMesh).Commit();
			
			lab.renderer.enabled = true;
			
			lab = hudText.FindChild("txtScorePoints"+j).gameObject;
			(lab.GetComponent("tk2dTextMesh") as tk2dTextMesh).text = string.Empty+(titems[i] as TableListItem).score;
			(lab.GetComponent("tk2dTextMesh") as tk2dTextMesh).Commit();
			
			lab.renderer.enabled = true;
		}



		// Hides the unused rows up to 10; with 3 entries, rows 4..10 are hidden.
		for (int k=Mathf.Max(titems.Count+1,1); k<11; k++) {
			lab = hudText.FindChild("txtScoreTitle"+k).gameObject;
			lab.renderer.enabled = false;
			
			lab = hudText.FindChild("txtScorePoints"+k).gameObject;
			lab.renderer.enabled = false;
		}
	}

	void sortItems (){
		
		// Bubble sort by descending score, repeating passes until one makes no swap. Because the
		// comparison is strict, equal scores keep their order, so the local player stays ahead of
		// enemies it ties with.
		bool niceOrder = false;
		while (!niceOrder) {
			niceOrder = true;
			for(int i=0; i!=titems.Count-1; i++) {
				if((titems[i] as TableListItem).score < (titems[i+1] as TableListItem).score) {
					//swap
					TableListItem temp = titems[i] as TableListItem;
					titems[i] = titems[i+1];
					titems[i+1] = temp;
					
					niceOrder = false;
				}
			}
		}
	}

}
