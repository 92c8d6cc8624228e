using UnityEngine;

/// <summary>
/// One deco object riding on the slime: it follows the depth of its mesh vertex v.
/// </summary>
public class ChildSlime {
	public GameObject go;
	public int v;
	public float height;
	public Vector3 scale;

	public ChildSlime(GameObject go, int v, float height, Vector3 scale) {
		this.go = go;
		this.v = v;
		this.height = height;
		this.scale = scale;
	}
}
