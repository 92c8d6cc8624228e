/// <summary>
/// Stores a DecoElement in serializable form, with the child object kept as a cleaned name string
/// and the materials as MaterialData. The constructor here and DecoElement's constructor convert in
/// opposite directions.
/// </summary>
[System.Serializable]
public class DecoElementData {
    public string decoName = string.Empty;
    public int childCount = 1000;

    public float childScale = 1f;

    public string childObject;
    public MaterialData[] childMaterials;

    public bool allowChild3dRotation = false;
    public bool allowChildStretch = false;

    public float childHeight = 0f;

    public DecoElementData() { }

    public DecoElementData(DecoElement src) {
        // A null child object becomes an empty string, which DecoElement reads back as having no
        // object to load.
        childObject = src.childObject != null ? src.childObject.name.CleanObjName() : string.Empty;
        childMaterials = null;
        // An empty material array is stored as null, the same as a missing one.
        if (src.childMaterials != null && src.childMaterials.Length > 0) {
            childMaterials = new MaterialData[src.childMaterials.Length];
            for (int i = 0; i < src.childMaterials.Length; i++) {
                childMaterials[i] = new MaterialData(src.childMaterials[i]);
            }
        }

        decoName = src.decoName;
        childCount = src.childCount;
        allowChild3dRotation = src.allowChild3dRotation;
        allowChildStretch = src.allowChildStretch;
        childScale = src.childScale;
        childHeight = src.childHeight;
    }
}
