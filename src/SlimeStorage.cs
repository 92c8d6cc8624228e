using System.IO;
using UnityEngine;

/// <summary>
/// Where slimes live. Saved slimes (the user's, and premade ones saved with a custom colour) are
/// NAME.slm JSON files with a NAME.png icon in Application.persistentDataPath. Premade slimes ship
/// the same pair in StreamingAssets/Slimes. A saved file takes precedence over the premade one.
/// </summary>
public static class SlimeStorage {
	public const string EXTENSION = ".slm";
	/// <summary>Stamped into every saved record (slime data, audio data).</summary>
	public static readonly byte[] currentVersion = { 1, 0 };

	public static string GetPersistentFilePath() {
		return Application.persistentDataPath;
	}

	public static string GetPersistentFname(string name) {
		return Path.Combine(GetPersistentFilePath(), name + EXTENSION);
	}

	public static string GetPersistentIconFname(string name) {
		return Path.Combine(GetPersistentFilePath(), name + ".png");
	}

	public static string GetAssetFname(string name) {
		return Path.Combine(Application.streamingAssetsPath, "Slimes", name + EXTENSION);
	}

	public static string GetAssetIconFname(string name) {
		return Path.Combine(Application.streamingAssetsPath, "Slimes", name + ".png");
	}

	/// <summary>
	/// Names starting with "__" (building blocks such as "__colorize", and user slimes) are not
	/// premade gallery slimes. A slime list line may carry ";cost;sku" after the name.
	/// </summary>
	public static bool IsSlimeInternal(string nameAndMaybeCost) {
		return nameAndMaybeCost.Trim().StartsWith("__");
	}

	public static bool SlimeExists(string name) {
		return File.Exists(GetPersistentFname(name)) || File.Exists(GetAssetFname(name));
	}

	public static SlimeData GetSlimeData(string name) {
		string path = GetPersistentFname(name);
		if (!File.Exists(path)) {
			path = GetAssetFname(name);
		}
		if (!File.Exists(path)) {
			throw new FileNotFoundException("Missing slime: " + name, path);
		}
		SlimeData data = JsonUtility.FromJson<SlimeData>(File.ReadAllText(path));
		data.slimeName = name;
		return data;
	}

	public static void SaveSlimeData(string name, SlimeData data, Texture2D icon) {
		Directory.CreateDirectory(GetPersistentFilePath());
		data.version = currentVersion;
		File.WriteAllText(GetPersistentFname(name), JsonUtility.ToJson(data));
		if (icon != null) {
			File.WriteAllBytes(GetPersistentIconFname(name), icon.EncodeToPNG());
		}
	}

	public static void DeleteSlimeData(string name) {
		File.Delete(GetPersistentFname(name));
		File.Delete(GetPersistentIconFname(name));
	}
}
