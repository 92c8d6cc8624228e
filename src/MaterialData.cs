/*
 * Converts a Material into a serializable record and back. The constructor reads the name, shader,
 * colour, texture name with its tiling and offset, render queue and a few float properties.
 * GetMaterial rebuilds a Material from those fields, starting from a Resources copy when one
 * exists.
 */
using System;
using UnityEngine;

/// <summary>
/// The saved form of a Material: the base material (Resources/Materials) or shader, the colour,
/// the texture by name (Resources/Textures) with its tiling, and the float properties the game uses.
/// </summary>
[Serializable]
public class MaterialData {
	static readonly string[] FLOAT_PROPS = { "_BumpScale", "_AlphaFactor", "_Glossiness", "_Metallic" };

	public string name = string.Empty;
	public string shader = string.Empty;
	public string texture = string.Empty;
	public Color color = Color.white;
	public Vector2 textureScale = Vector2.one;
	public Vector2 textureOffset = Vector2.zero;
	/// <summary>
	/// -1 keeps the rebuilt material's own queue; only a value of 0 or more is applied.
	/// </summary>
	public int renderQueue = -1;
	public string[] floatNames = new string[0];
	public float[] floatValues = new float[0];

	public MaterialData() { }

	public MaterialData(Material mat) {
		name = mat.name.CleanObjName();
		shader = mat.shader != null ? mat.shader.name : string.Empty;
		texture = mat.mainTexture != null ? mat.mainTexture.name.CleanObjName() : string.Empty;
		color = mat.color;
		textureScale = mat.mainTextureScale;
		textureOffset = mat.mainTextureOffset;
		renderQueue = mat.renderQueue;
		// Only the listed properties that the material has are kept, as parallel name and value
		// arrays.
		string[] names = Array.FindAll(FLOAT_PROPS, mat.HasProperty);
		floatNames = names;
		floatValues = Array.ConvertAll(names, mat.GetFloat);
	}

	public Material GetMaterial() {
		Material src = Resources.Load<Material>("Materials/" + name);
		// A copy of the Resources material of that name when there is one. Otherwise a new
		// material of the saved shader, or Standard when no shader was saved.
		Material mat = src != null ? UnityEngine.Object.Instantiate(src) : new Material(Shader.Find(string.IsNullOrEmpty(shader) ? "Standard" : shader));
		mat.name = name;
		if (!string.IsNullOrEmpty(texture)) {
			Texture tex = Resources.Load<Texture2D>("Textures/" + texture);
			if (tex == null) {
				MissingSlimeElementException.throwIfEnabled("Missing Texture: " + texture);
			}
			mat.mainTexture = tex;
		}
		mat.color = color;
		mat.mainTextureScale = textureScale;
		mat.mainTextureOffset = textureOffset;
		if (renderQueue >= 0) {
			mat.renderQueue = renderQueue;
		}
		// Stops at the shorter array if the two lengths differ.
		for (int i = 0; i < floatNames.Length && i < floatValues.Length; i++) {
			mat.SetFloat(floatNames[i], floatValues[i]);
		}
		return mat;
	}
}
