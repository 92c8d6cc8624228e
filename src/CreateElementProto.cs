/*
 * Holds one color for an element of type proto, plus a list of ingredient actions that starts out
 * empty.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class CreateElementProto : CreateElement {
    [Header("Proto")]
    public Color color;
    public List<IngredientAction> ingredientActions = new List<IngredientAction>();

    public CreateElementProto() {
        type = ElemType.proto;
    }
}
