/*
 * A plain serializable record that describes an ingredient's display, visual and audio effects; it
 * has no behaviour of its own.
 */
using UnityEngine;

[System.Serializable]
public class CreateIngredient {
    public Sprite icon;
    public string name = string.Empty;
    public string actionText = string.Empty;
    public ParticleSystem particles;
    public Material overlayMaterial;
    public bool overlaySmearEffect;
    public AudioSource audio;
    public string StartSlimeName;
}
