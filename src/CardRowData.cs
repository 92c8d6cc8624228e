/*
 * Ordered row of CreateElement cards, starting in Album mode. AddCard appends a card and points
 * the card's albumRow back at this row.
 */
using System.Collections.Generic;
using UnityEngine;

public class CardRowData
{
  public List<CreateElement> cards;

  protected AlbumCard.Mode mode;

  public AlbumCard.Mode Mode
  {
    get => this.mode;
  }

  public CardRowData()
  {
    this.mode = AlbumCard.Mode.Album;
    Init();
  }

  protected void Init()
  {
    this.cards = new List<CreateElement>();
  }

  public virtual void AddCard(CreateElement card)
  {
    this.cards.Add(card);
    card.albumRow = this;
  }
}
