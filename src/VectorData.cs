using UnityEngine;
using System.Collections.Generic;

// Helper class to represent each 
// particle of the cloth.
public class VectorData
{
    public bool isPermanentlyFixed;
    public bool isCurrentlyFixed;
    public bool isLastFixed;
    public bool isFlipped;
    public bool isBubble;
    public List<int> childBubbles;
    public bool isTorn;
    public Vector3 velocity;
    public List<Constraint> constraints;

    // Constructor
    //
    public VectorData(bool isFixed) 
    {
        // Only the permanent flag is set here; the other flags start false and childBubbles stays
        // null until assigned.
        isPermanentlyFixed = isFixed;
        constraints = new List<Constraint>();
    }

    // Adds a constraint that is attached to
    // this particle.
    //
    public void AddConstraint(int i, float restDistance, float strength) 
    {
        constraints.Add(new Constraint(i, restDistance, strength));
    }

}
