using UnityEngine;

[System.Serializable]
public class CreateElementDeco : CreateElement {
    /// <summary>
    /// The deco's own sound replaces the slime's.
    /// </summary>
    [Header("Deco")]
    public bool childOverrideSound;
    /// <summary>
    /// With the default deco colour, the children take colours from the slime.
    /// </summary>
    public bool childAutoColor;
    /// <summary>
    /// The deco has one fixed colour, so no colour choice is offered.
    /// </summary>
    public bool childSingleColor;

    public CreateElementDeco() {
        type = ElemType.child;
    }
}
