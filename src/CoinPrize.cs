/*
 * Pairs p with weight w, which is exposed through IWeighted.
 */
using UnityEngine;

public class CoinPrize : IWeighted
{
  public int p;
  public int w;

  public int Weight
  {
    get => w;
  }

  public CoinPrize(int p, int w)
  {
    this.p = p;
    this.w = w;
  }
}
