using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One quest level: the slime to guess (answers) and the choices offered for each part (options).
/// An empty option list means the part is not asked. QuestManager reuses the class for the
/// player's answers and for the per-part results.
/// </summary>
[System.Serializable]
public class ChallengeData {
    public enum RewardType {
        None,
        Proto,
        Deco
    }

    public string uuid;
    public string levelName;
    public string canisterID;
    public bool isTutorial;
    public RewardType rewardType = RewardType.None;

    public string protoAnswer;
    public string protoColorAnswer;
    public string decoAnswer;
    public string decoColorAnswer;
    public string decoAnswer2;
    public string decoColorAnswer2;

    public List<string> protoOptions = new List<string>();
    public List<string> protoColorOptions = new List<string>();
    public List<string> decoOptions = new List<string>();
    public List<string> decoColorOptions = new List<string>();
    public List<string> decoOptions2 = new List<string>();
    public List<string> decoColorOptions2 = new List<string>();

    public bool HasProtoOptions { get { return Has(protoOptions); } }
    public bool HasProtoColorOptions { get { return Has(protoColorOptions); } }
    public bool HasDecoOptions { get { return Has(decoOptions); } }
    public bool HasDecoColorOptions { get { return Has(decoColorOptions); } }
    public bool HasDecoOptions2 { get { return Has(decoOptions2); } }
    public bool HasDecoColorOptions2 { get { return Has(decoColorOptions2); } }

    private static bool Has(List<string> options) {
        return options != null && options.Count > 0;
    }

    /// <summary>
    /// Checks the level against CreateData and logs each problem. Returns the number found.
    /// </summary>
    public int Verify() {
        int errors = 0;
        CreateData data = CreateData.Instance;
        System.Action<bool, string> check = (ok, what) => {
            if(!ok) {
                Debug.LogError(string.Format("Quest level '{0}': {1}", levelName, what));
                errors++;
            }
        };
        // An option list, when given, must hold its answer, and every name must be known.
        System.Action<string, List<string>, ICollection<string>, string> part = (answer, options, known, what) => {
            check(answer != null && known.Contains(answer), what + " answer unknown: " + answer);
            if(Has(options)) {
                check(options.Contains(answer), what + " answer not among the options: " + answer);
                foreach(string o in options) check(known.Contains(o), what + " option unknown: " + o);
            }
        };
        check(!string.IsNullOrEmpty(uuid), "missing uuid");
        check(!string.IsNullOrEmpty(levelName), "missing name");
        check(string.IsNullOrEmpty(canisterID) || data.GetCanisterById(canisterID) != null, "unknown canister " + canisterID);
        part(protoAnswer, protoOptions, data.allProtos.Keys, "proto");
        // A "None" proto colour keeps the proto's own colour.
        if(protoColorAnswer != "None" || Has(protoColorOptions)) {
            part(protoColorAnswer, protoColorOptions, data.allProtoColors.Keys, "proto color");
        }
        if(Has(decoOptions)) {
            part(decoAnswer, decoOptions, data.allDecos.Keys, "deco");
            if(decoAnswer != "None") part(decoColorAnswer, decoColorOptions, data.allDecoColors.Keys, "deco color");
        }
        if(Has(decoOptions2)) {
            part(decoAnswer2, decoOptions2, data.allDecos.Keys, "deco 2");
            if(decoAnswer2 != "None") part(decoColorAnswer2, decoColorOptions2, data.allDecoColors.Keys, "deco color 2");
        }
        check(rewardType != RewardType.Deco || (decoAnswer != null && data.allDecos.ContainsKey(decoAnswer)), "deco reward unknown: " + decoAnswer);
        return errors;
    }
}
