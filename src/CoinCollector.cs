using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Coins won fly from a control to the credits counter; when the last one lands the counter counts
/// up to the balance. The counter is the CreditTextView under Economics' info panel "Credits"; the
/// coin look is the inactive "Coin" child, copied per coin.
/// </summary>
public class CoinCollector : MonoBehaviour {

    const int MAX_COINS = 10;
    const float FLY_TIME = 0.6f;
    const float SPAWN_GAP = 0.06f;     // between the starts of two coins

    protected static CoinCollector instance;

    public static CoinCollector Instance {
        get { return instance; }
    }

    protected GameObject coinProto;
    protected CreditTextView counter;
    protected List<GameObject> flying = new List<GameObject>();

    public void Awake() {
        instance = this;
    }

    /// <summary>
    /// One coin per credit, at most MAX_COINS.
    /// </summary>
    public void Fly(GameObject from, int credits) {
        StartCoroutine(FlyCR(from.transform.position, Mathf.Clamp(credits, 1, MAX_COINS)));
    }

    /// <summary>
    /// Coins in the air vanish and the counter goes straight on to the balance.
    /// </summary>
    public void Hide() {
        StopAllCoroutines();
        foreach (GameObject coin in flying) {
            Destroy(coin);
        }
        flying.Clear();
        if (counter != null) {
            counter.Set(Economics.Instance.Credits);
        }
    }

    IEnumerator FlyCR(Vector3 start, int count) {
        if (coinProto == null) {
            coinProto = GameUtils.FindDeepChild(gameObject, "Coin");
            coinProto.SetActive(false);
            counter = GameUtils.FindDeepChild(Economics.Instance.infoPanel, "Credits").GetComponentInChildren<CreditTextView>(true);
        }
        List<GameObject> coins = new List<GameObject>();
        for (int i = 0; i < count; i++) {
            GameObject coin = Instantiate(coinProto, transform);
            coin.transform.position = start;
            coin.SetActive(true);
            coins.Add(coin);
        }
        flying.AddRange(coins);

        float duration = FLY_TIME + SPAWN_GAP * (count - 1);
        for (float t = 0; t < duration; t += Time.deltaTime) {
            Vector3 end = counter.transform.position;
            for (int i = 0; i < count; i++) {
                float p = Mathf.Clamp01((t - i * SPAWN_GAP) / FLY_TIME);
                coins[i].transform.position = Vector3.Lerp(start, end, Easings.Apply(0, 1, p, 1, EaseFunc.SineEaseInOut));
            }
            yield return null;
        }
        foreach (GameObject coin in coins) {
            flying.Remove(coin);
            Destroy(coin);
        }
        counter.Set(Economics.Instance.Credits);
    }
}
