/// <summary>
/// Plain holder of a name, a position and a score.
/// </summary>
public class TableListItem {
	public string itemName;
	public int pos;
	public int score;
}
