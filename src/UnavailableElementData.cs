/*
 * Plain state for one element button: lock time, remaining seconds, availability flags, type, name
 * and picture.
 */
using UnityEngine;
using UnityEngine.UI;


public class UnavailableElementData
{
    public GameObject buttonObj;
    public int lockMinutes;
    public int secondsLeft;
    public bool isAvailable;
    public bool isEnabled;

    public CreateElement.ElemType elementType;
    public string elemName;
    public Sprite elemPic;
}
