using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A saved slime: its material and texture, colour override, physics, light, audio, decos, label and
/// recipe. Stored as JSON by SlimeStorage. A "deco slime" (one per deco element) holds only decos,
/// audio and physicsSpeed that are applied over the current slime.
/// </summary>
[Serializable]
public class SlimeData {
	public byte[] version;
	[NonSerialized] public string slimeName;
	public string displayLabel = string.Empty;
	public string slimeUUID = string.Empty;
	public string canisterID = string.Empty;

	public MaterialData slimeMat1;
	/// <summary>PNG of a texture the user made (painted or photo), which no asset holds.</summary>
	public byte[] userTexture;
	public bool overrideTextureHue;
	public ColorData textureOverrideColor = new ColorData(Color.white);

	public float physicsSpeed = 1f;
	public float fingerPressStrength = 2f;
	public float relativeMovementConstraint = 0.06f;
	public bool isFixedDuringSwipe = true;
	public float velocityDecay = 0.1f;
	public float refractionLevel = 0.5f;
	public float tightnessFactor = 1f;
	public ColorData ambientLightColor = new ColorData(Color.gray);
	public LightData lightData = new LightData();

	public AudioSourceData audioSlimeMove;
	public AudioSourceData audioSlimeStart;
	public AudioSourceData audioSlimeStop;

	public DecoElementData[] decos = new DecoElementData[0];
	public SlimeRecipeData recipeData = new SlimeRecipeData();

	public SlimeData() { }

	/// <summary>Captures the slime the Slimer shows now.</summary>
	public SlimeData(Slimer s) {
		Material mat = s.GetComponent<Renderer>().material;
		Texture2D tex = mat.mainTexture as Texture2D;
		slimeMat1 = new MaterialData(mat);
		if (tex != null && tex.name == "__user") {
			userTexture = tex.EncodeToPNG();
			slimeMat1.texture = string.Empty;
		} else {
			slimeMat1.texture = s.baseTextureName;
		}
		overrideTextureHue = s.overrideTextureHue;
		textureOverrideColor = new ColorData(s.textureOverrideColor);
		physicsSpeed = s.physicsSpeed;
		fingerPressStrength = s.fingerPressStrength;
		relativeMovementConstraint = s.relativeMovementConstraint;
		isFixedDuringSwipe = s.isFixedDuringSwipe;
		velocityDecay = s.velocityDecay;
		refractionLevel = s.refractionLevel;
		tightnessFactor = s.tightnessFactor;
		ambientLightColor = new ColorData(s.ambientLightColor);
		if (s.DirectionalLight != null) {
			lightData.lightLocalRotation = new QuaternionData(s.DirectionalLight.transform.localRotation);
			lightData.lightIntensity = s.DirectionalLight.intensity;
		}
		audioSlimeMove = s.audioSlimeMove.clip != null ? new AudioSourceData(s.audioSlimeMove) : null;
		audioSlimeStart = s.audioSlimeStart.clip != null ? new AudioSourceData(s.audioSlimeStart) : null;
		audioSlimeStop = s.audioSlimeStop.clip != null ? new AudioSourceData(s.audioSlimeStop) : null;
		decos = s.decoData.ConvertAll(d => new DecoElementData(d)).ToArray();
		displayLabel = s.displayLabel;
		slimeUUID = s.slimeUUID;
		canisterID = s.canisterID;
		recipeData = s.recipeData;
	}

	/// <summary>Deco objects this slime brings: its decos that have an object to place.</summary>
	public int ChildCount {
		get {
			int count = 0;
			foreach (DecoElementData d in decos) {
				if (!string.IsNullOrEmpty(d.childObject)) {
					count += d.childCount;
				}
			}
			return count;
		}
	}

	/// <summary>
	/// Puts this slime's decos into the Slimer's deco slots from currentDecoIndex on. With clear,
	/// the slots and their objects are emptied first and the index goes back to 0. Objects are made
	/// by CreateChildObjects / CreateAllChildObjects.
	/// </summary>
	public void ApplyChildren(Slimer s, bool clear) {
		if (clear) {
			s.ClearChildren();
		}
		for (int i = 0; i < decos.Length; i++) {
			s.SetDeco(s.currentDecoIndex + i, new DecoElement(decos[i]));
		}
	}

	/// <summary>
	/// Puts the decos into the current slot for a preview during create/quest; removing the last
	/// decoData entry takes them back. Materials are fresh copies, so recolouring them is safe.
	/// </summary>
	public void ApplyChildrenTemp(Slimer s) {
		ApplyChildren(s, false);
	}

	/// <summary>Sets the slime's sounds that this data names; a record without a clip leaves the sound as it is.</summary>
	public void ApplyAudio(Slimer s) {
		ApplyAudio(audioSlimeMove, s.audioSlimeMove);
		ApplyAudio(audioSlimeStart, s.audioSlimeStart);
		ApplyAudio(audioSlimeStop, s.audioSlimeStop);
	}

	static void ApplyAudio(AudioSourceData data, AudioSource src) {
		if (data != null && !string.IsNullOrEmpty(data.clipName) && src != null) {
			data.Apply(src);
		}
	}
}

[Serializable]
public class ColorData {
	public float r, g, b, a;

	public ColorData() { }

	public ColorData(Color c) {
		r = c.r; g = c.g; b = c.b; a = c.a;
	}

	public Color ToColor() {
		return new Color(r, g, b, a);
	}
}

[Serializable]
public class QuaternionData {
	public float x, y, z, w = 1f;

	public QuaternionData() { }

	public QuaternionData(Quaternion q) {
		x = q.x; y = q.y; z = q.z; w = q.w;
	}

	public Quaternion ToQuaternion() {
		return new Quaternion(x, y, z, w);
	}
}

[Serializable]
public class LightData {
	public QuaternionData lightLocalRotation = new QuaternionData();
	public float lightIntensity = 1f;
}
