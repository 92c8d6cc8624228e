using UnityEngine;

[System.Serializable]
public class CreateElementCanister : CreateElement {
    /// <summary>
    /// Id of the canister used when a slime names none.
    /// </summary>
    public const string DEFAULT_CANISTER = "0";

    /// <summary>
    /// Alphanumeric, at most 4 characters; saved with each slime.
    /// </summary>
    [Header("Canister")]
    public string id;

    public CreateElementCanister() {
        type = ElemType.canister;
    }
}
