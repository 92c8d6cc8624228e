using System;
using System.Collections.Generic;

/// <summary>
/// How a slime was made: the proto, its colour and the decos with their colours, saved with the
/// slime.
/// </summary>
[Serializable]
public class SlimeRecipeData {
	public string proto = string.Empty;
	public string color = string.Empty;
	public List<string> decos = new List<string>();
	public List<string> decoColors = new List<string>();
	public List<string> decoColorsReal = new List<string>();
}
