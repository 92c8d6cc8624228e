/*
 * Shows an integer in a Text component and counts it toward a new target in a fixed number of
 * steps. Set stores the target and either jumps straight to it or resets the step counters. Update
 * then moves one step every framesPerStep+1 frames, interpolating linearly from the starting value
 * until the target is reached.
 */
using UnityEngine;
using UnityEngine.UI;

public class CreditTextView : MonoBehaviour {
    public int steps = 7;
    public int framesPerStep = 1;

    /// <summary>
    /// The starting value differs from 0, so the assignment in Awake counts as a change and writes
    /// "0" to the text.
    /// </summary>
    protected int _curVal = -9999;

    protected int curVal {
        get { return _curVal; }
        set {
            if (value != _curVal) {
                _curVal = value;
                if (textBox != null)
                    textBox.text = string.Format("{0:n0}", _curVal);
            }
        }
    }

    protected Text textBox;

    protected int valTo, valFrom, currentStep, frameCtr;


    public void Awake() {
        textBox = GetComponent<Text>();
        textBox.text = string.Empty;
        curVal = 0;
    }

    public void Set(int val, bool skipAnim = false) {
        if (valTo != val) {
            valTo = val;
            if (skipAnim) {
                curVal = val;
            } else {
                Debug.Log(val);
                curVal = curVal;
                valFrom = curVal;
                currentStep = 0;
                frameCtr = 0;
            }
        }
    }

    public void Update() {
        if (curVal != valTo) {
            if (frameCtr >= framesPerStep) {
                currentStep = Mathf.Min(steps, currentStep + 1);
                // With steps 7 going from 0 to 700, step 3 gives 0 + 700*3/7 = 300. Integer
                // division truncates the values in between, but the last step lands exactly on
                // valTo.
                curVal = valFrom + (valTo - valFrom) * currentStep / steps;
                frameCtr = 0;
            } else {
                frameCtr++;
            }
        }
    }
}
