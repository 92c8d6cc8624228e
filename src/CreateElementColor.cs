using UnityEngine;

[System.Serializable]
public class CreateElementColor : CreateElement {
    /// <summary>
    /// The colour given to the slime; buttonColor is the swatch shown on its button.
    /// </summary>
    [Header("Color")]
    public Color color;
    public Color buttonColor;

    public CreateElementColor() {
        type = ElemType.color;
    }
}
