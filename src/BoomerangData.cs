using System.Collections.Generic;

namespace Resto.Front.Api.MiviTor
{
  /// <summary>
  /// The loyalty service reports its own failures with error above zero.
  /// </summary>
  public class BaseResult
  {
    public int error { get; set; }
  }

  public class TemplateResult : BaseResult
  {
    public List<Template> templates { get; set; }
  }

  /// <summary>
  /// type is "0" for stamps, "1" for cashback and "2" for discount, as CardType.
  /// </summary>
  public class Template
  {
    public int id { get; set; }
    public string name { get; set; }
    public string type { get; set; }
  }

  public enum CardType
  {
    Shtamps,
    Cashback,
    Discount
  }

  /// <summary>
  /// balance is what the card can spend: rewards for stamps, points for cashback.
  /// </summary>
  public class CardInfo : BaseResult
  {
    public string serialNumber { get; set; }
    public int templateId { get; set; }
    public CardType type { get; set; }
    public decimal balance { get; set; }
  }

  public class CardsList : BaseResult
  {
    public List<CardInfo> cards { get; set; }
  }

  /// <summary>
  /// The v2 card view; code is 200 on success.
  /// </summary>
  public class ResponseV2
  {
    public int code { get; set; }
    public decimal balance { get; set; }
    public string discount { get; set; }
  }

  public class CreateResponse : BaseResult
  {
    public string userID { get; set; }
  }

  /// <summary>
  /// Birthday is "dd.MM.yyyy"; templates are the ids to create a card for.
  /// </summary>
  public class Client
  {
    public string Surname { get; set; }
    public string Name { get; set; }
    public string Phone { get; set; }
    public string Birthday { get; set; }
    public List<int> templates { get; set; }
  }
}
