/// <summary>
/// A spring from the owning particle of the cloth to the particle at index, pulling toward
/// restDistance with the given strength.
/// </summary>
public class Constraint {
    public int index;
    public float restDistance;
    public float strength;

    public Constraint(int index, float restDistance, float strength) {
        this.index = index;
        this.restDistance = restDistance;
        this.strength = strength;
    }
}
