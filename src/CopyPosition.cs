/*
 * Makes this object follow a source transform's position on any selected subset of axes, leaving
 * the other axes as they are.
 */
using UnityEngine;

public class CopyPosition : MonoBehaviour {

    public bool copyX = true;
    public bool copyY = true;
    public bool copyZ = true;
    public Transform source;


    public void Start() {
        Copy();
    }

    /// <summary>
    /// LateUpdate runs after every Update, so this picks up the source's movement from the same
    /// frame.
    /// </summary>
    public void LateUpdate() {
        Copy();
    }


    public void Copy() {
        Vector3 vector3 = transform.position;
        Vector3 position = source.transform.position;

        if(copyX) vector3.x = position.x;
        if(copyY) vector3.y = position.y;
        if(copyZ) vector3.z = position.z;
        transform.position = vector3;
    }
}
