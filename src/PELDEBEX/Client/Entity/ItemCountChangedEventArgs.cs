/*
 * Event data carrying an item total, set at construction and still writable afterward.
 */
using System;

namespace PELDEBEX.Client.Entity;

public class ItemCountChangedEventArgs : EventArgs
{
  private int total;

  public ItemCountChangedEventArgs(int total)
  {
    this.Total = total;
  }

  public int Total
  {
    get => this.total;
    set => this.total = value;
  }
}
