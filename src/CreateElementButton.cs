/*
 * Fills a menu button from one element and keeps that element for later clicks. Plain colors, deco
 * colors, and protos or decos each set different child objects by name. The child objects are
 * found with FindDeepChild. The typed getters cast the stored element back to its concrete class.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Attached to UI Buttons to indicate the CreateElement that should be loaded if clicked.
/// </summary>
public class CreateElementButton : MonoBehaviour {
    public const string NONE_LABEL = "None";
    public CreateElement createElement;

    /// <summary>
    /// These casts throw InvalidCastException when createElement holds another type, so callers
    /// must know what the button was filled with.
    /// </summary>
    public CreateElementProto Proto {
        get {
            return (CreateElementProto)this.createElement;
        }
    }
    public CreateElementDeco Deco {
        get {
            return (CreateElementDeco)this.createElement;
        }
    }
    public CreateElementColor Color {
        get {
            return (CreateElementColor)this.createElement;
        }
    }
    public CreateElementDecoColor DecoColor {
        get {
            return (CreateElementDecoColor)this.createElement;
        }
    }
    /// <summary>
    /// Set-only; does nothing when the button has no TutorialBG child.
    /// </summary>
    public bool ShowTutorialBG {
        set {
            Transform tf = transform.Find("TutorialBG");
            if(tf != null) {
                tf.gameObject.SetActive(value);
            }
        }
    }

    /// <summary>
    /// Color types are checked first and delegated. Protos and decos get image, label and object
    /// name here, with the None label shown as a fixed replacement text; any other type throws.
    /// </summary>
    public void SetElementData(CreateElement ce, string namePrefix = "") {
        if(ce is CreateElementColor) {
            SetProtoColorData((CreateElementColor)ce, namePrefix);
        } else if(ce is CreateElementDecoColor) {
            SetDecoColorData((CreateElementDecoColor)ce, namePrefix);
        } else if(ce is CreateElementProto || ce is CreateElementDeco) {
            createElement = ce;

            GameUtils.FindDeepChild(gameObject, "Image").GetComponent<Image>().sprite = createElement.buttonImage;
            GameUtils.FindDeepChild(gameObject, "Text").GetComponent<Text>().text = (createElement.buttonLabel == NONE_LABEL ? "不选择" : createElement.buttonLabel);

            SetGameObjectName(namePrefix, GameUtils.ClearNewlines(createElement.buttonLabel));
        } else {
            throw new System.ArgumentException("Invalid element type: " + ce.name);
        }
    }

    /// <summary>
    /// Keeps the object's existing name when no prefix is given.
    /// </summary>
    private void SetGameObjectName(string namePrefix, string suffix) {
        if(!string.IsNullOrEmpty(namePrefix)) {
            gameObject.name = namePrefix + "-" + suffix;
        }
    }

    public void SetProtoColorData(CreateElementColor cec, string namePrefix = "") {
        createElement = cec;
		
        bool isNone = cec.name == NONE_LABEL;
        // The None color shows the ColorNone child instead of the swatch and bevel.
        GameUtils.FindDeepChild(gameObject, "Color").SetActive(!isNone);
        GameUtils.FindDeepChild(gameObject, "Bevel").SetActive(!isNone);
        GameUtils.FindDeepChild(gameObject, "ColorNone").SetActive(isNone);

        var tx = GameUtils.FindDeepChild(gameObject, "Text");
        if(tx != null)
            tx.GetComponent<Text>().text = (createElement.buttonLabel == NONE_LABEL ? "不选择" : createElement.buttonLabel);


        GameUtils.FindDeepChild(gameObject, "Color").GetComponent<Image>().color = cec.buttonColor;

        SetGameObjectName(namePrefix, createElement.name);
    }

	/// <summary>
	/// Needs exactly three colors, one per child Color0 to Color2, and throws otherwise.
	/// </summary>
	public void SetDecoColorData(CreateElementDecoColor cedc, string namePrefix = "") {
        createElement = cedc;
        
        if(cedc.colors.Count == 3) {
            for(int i = 0; i < 3; i++) {
                GameUtils.FindDeepChild(gameObject, "Color" + i).GetComponent<Image>().color = cedc.colors[i];
            }
            SetGameObjectName(namePrefix, createElement.name);
        } else {
            throw new System.Exception("Unfamiliar number of colors in CreateColorData");
        }
    }

    /// <summary>
    /// Recolors up to three swatches only; unlike the other setters it leaves createElement and the
    /// object name unchanged.
    /// </summary>
    public void SetDecoColorData(List<Color> colors) {
        for(int i = 0; i < Mathf.Min(3, colors.Count); i++) {
            GameUtils.FindDeepChild(gameObject, "Color" + i).GetComponent<Image>().color = colors[i];
        }
    }
}
