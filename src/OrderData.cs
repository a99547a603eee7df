using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.MiviTor
{
  /// <summary>
  /// Per-order loyalty record, persisted in settings.json. Only this assembly can set processed and
  /// refunded; JsonProperty keeps them through a reload.
  /// </summary>
  public class OrderData : IStorageItem
  {
    public string phone { get; set; }
    public List<CardActions> cards { get; set; }
    public Guid orderId { get; set; }
    [JsonProperty]
    public bool processed { get; internal set; }
    [JsonProperty]
    public bool refunded { get; internal set; }
  }

  /// <summary>
  /// withdraw selects redemption. spend_count holds rewards for stamps or points for cashback, and
  /// earn holds the sum credited.
  /// </summary>
  public class CardActions
  {
    public string serial { get; set; }
    public bool withdraw { get; set; }
    public decimal spend_count { get; set; }
    public decimal earn { get; set; }

    public decimal spend_sum { get; set; }
    public CardType type { get; set; }
  }

  public class BoomerangSetting
  {
    /// <summary>
    /// Keyed by template id as returned by the loyalty service.
    /// </summary>
    public Dictionary<int, TemplateSetting> settings { get; set; }
  }

  /// <summary>
  /// One template's setup: the categories it counts, min = sale sum for one stamp, count = most stamps
  /// per order, discount = most money per reward, percent = most percent of the sum paid with points.
  /// </summary>
  public class TemplateSetting
  {
    public List<Guid> productCategories { get; set; }
    public int min { get; set; }
    public int count { get; set; }
    public int discount { get; set; }
    public int percent { get; set; }
  }
}
