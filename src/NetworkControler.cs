/*
 * Sends each packet as UTF-8 text made of this player's id, a semicolon and the payload, broadcast
 * to one port. Each Update drains every waiting datagram without blocking. An incoming message
 * whose first field equals this player's id is dropped, and the rest go to parseIncomingMessage on
 * this object's components.
 */
using UnityEngine;
using System.Net;
using System.Net.Sockets;
using System.Text;

public class NetworkControler : MonoBehaviour {

	public string broadcastAddress = "127.255.255.255";
	public int port = 25000;

	private int id = 0;
	private UdpClient udp = null;

	void Start (){
		udp = new UdpClient ();
		// Address reuse lets several players on one host bind the same port.
		udp.Client.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		udp.Client.Bind (new IPEndPoint (IPAddress.Any, port));
		udp.EnableBroadcast = true;
	}

	void Update (){
		IPEndPoint from = null;
		while (udp.Available > 0) {
			dataRecieved (Encoding.UTF8.GetString (udp.Receive (ref from)));
		}
	}

	void setId (int id){
		this.id = id;
	}

	void sendDataToAllWithId (string packet){
		byte[] data = Encoding.UTF8.GetBytes (id + ";" + packet);
		udp.Send (data, data.Length, broadcastAddress, port);
	}

	//hands the other players' messages to the controller of this object
	void dataRecieved (string msg){
		if (msg.Split (';')[0] == id.ToString ()) {
			return;
		}
		gameObject.SendMessage ("parseIncomingMessage", msg);
	}
}
