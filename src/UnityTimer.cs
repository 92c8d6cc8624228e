using System.Diagnostics;

/// <summary>
/// Wall-clock stopwatch for start-up logs: Duration is the seconds since the last Duration read
/// (or the start), Total the seconds since the start.
/// </summary>
public class UnityTimer {
    private readonly Stopwatch watch = Stopwatch.StartNew();
    private double lap;

    public static UnityTimer Start() {
        return new UnityTimer();
    }

    public float Duration {
        get {
            double now = watch.Elapsed.TotalSeconds, d = now - lap;
            lap = now;
            return (float)d;
        }
    }

    public float Total {
        get { return (float)watch.Elapsed.TotalSeconds; }
    }
}
