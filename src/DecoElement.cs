/*
 * Builds the runtime form of a decoration element from its serializable data. It loads the child
 * mesh object from Resources under Meshes, converts each material entry, copies the other
 * settings, and replaces a zero child scale with 1.
 */
using System;
using UnityEngine;

[System.Serializable]
public class DecoElement {
    public string decoName = string.Empty;
    public int childCount = 1000;

    [Range(0.1f, 10f)]
    public float childScale = 1f;

    public GameObject childObject;
    public Material[] childMaterials;

    public bool allowChild3dRotation = false;
    public bool allowChildStretch = false;

    [Range(0, 2)]
    public float childHeight = 0f;

    public DecoElement(DecoElementData src) {
        childObject = null;
        if (src.childObject != string.Empty) {
            childObject = Resources.Load<GameObject>("Meshes/" + src.childObject);
            // A missing resource is reported through MissingSlimeElementException.throwIfEnabled;
            // if that call returns, childObject stays null.
            if (childObject == null) {
                MissingSlimeElementException.throwIfEnabled("Missing GameObject: " + src.childObject);
            }
        }

        childMaterials = null;
        if (src.childMaterials != null) {
            childMaterials = new Material[src.childMaterials.Length];
            for (int i = 0; i < src.childMaterials.Length; i++) {
                // A null data entry leaves a null slot, so the array keeps the same length and
                // order as the source.
                if (src.childMaterials[i] != null) {
                    childMaterials[i] = src.childMaterials[i].GetMaterial();
                }
            }
        }

        decoName = src.decoName;
        childCount = src.childCount;
        allowChild3dRotation = src.allowChild3dRotation;
        allowChildStretch = src.allowChildStretch;
        childScale = src.childScale != 0 ? src.childScale : 1f;
        childHeight = src.childHeight;
    }
}
