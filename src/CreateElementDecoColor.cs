/*
 * Holds a list of colors for an element of type decocolor and exposes them as one comma-joined hex
 * string through Hex.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class CreateElementDecoColor : CreateElement {
    [Header("Deco Color")]
    public List<Color> colors;

    public string Hex => string.Join(",", colors.Select(ExtensionMethods.ToHexString).ToArray());

    public bool defaultColor;

    public CreateElementDecoColor() {
        type = ElemType.decocolor;
    }
}
