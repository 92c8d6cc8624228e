/// <summary>
/// One step of a proto's recipe: the ingredient added, its stir time in seconds, and whether it
/// is the step where the starting material begins to fade out.
/// </summary>
[System.Serializable]
public class IngredientAction {
    public string ingredient;
    public float time;
    public bool trigger;
}
