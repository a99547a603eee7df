// Stand-in for the outside loyalty service, not the real one: an HTTP server on loopback that keeps templates,
// clients and cards in memory and does the work of each call that the plug-in's Boomerang client makes.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using var server = new LoyaltyServer(args.FirstOrDefault() ?? "http://localhost:8087/");
Console.WriteLine("Loyalty service stand-in listening on " + server.Prefix);
Thread.Sleep(Timeout.Infinite);

/// <summary>
/// Templates: 1 stamps (5 stamps make a reward), 2 cashback (5% of the spent sum in points), 3 discount ("5%").
/// Failures answer error 1 (unknown call or missing field), 2 (unknown client or card) or 3 (too little on the card).
/// </summary>
public sealed class LoyaltyServer : IDisposable
{
  record Template(int id, string name, string type, string discount);
  class Card { public string Serial, Phone; public Template Template; public decimal Stamps, Points, Spent; }

  const int StampsPerReward = 5;
  const decimal CashbackPercent = 5;
  static readonly Template[] Templates = { new(1, "Штампы", "0", null), new(2, "Кэшбэк", "1", null), new(3, "Скидка", "2", "5%") };
  readonly HttpListener listener = new();
  readonly Dictionary<string, string> clientPhones = new();
  readonly List<Card> cards = new();

  public string Prefix { get; }

  public LoyaltyServer(string prefix)
  {
    Prefix = prefix;
    listener.Prefixes.Add(prefix);
    listener.Start();
    Task.Run(Serve);
  }

  public void Dispose() => listener.Close();

  async Task Serve()
  {
    while (true)
    {
      HttpListenerContext context;
      try { context = await listener.GetContextAsync(); }
      catch (Exception) { return; }
      string body = new StreamReader(context.Request.InputStream).ReadToEnd();
      object answer;
      lock (cards) answer = Answer(context.Request.Url.AbsolutePath, body.Length > 0 ? JObject.Parse(body) : new JObject());
      byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
      context.Response.ContentType = "application/json";
      context.Response.OutputStream.Write(bytes);
      context.Response.Close();
    }
  }

  static object Error(int code) => new { error = code };

  static decimal Balance(Card card) => card.Template.type switch
  {
    "0" => Math.Floor(card.Stamps / StampsPerReward),
    "1" => card.Points,
    _ => 0
  };

  static object Info(Card card) => new { error = 0, serialNumber = card.Serial, templateId = card.Template.id, type = int.Parse(card.Template.type), balance = Balance(card) };

  object Answer(string path, JObject request)
  {
    var card = cards.FirstOrDefault(a => a.Serial == (string)request["serialNumber"]);
    string phone = (string)request["phone"];
    var template = Templates.FirstOrDefault(a => a.id == ((int?)request["template"] ?? (int?)request["templateID"]));
    decimal? value = (decimal?)request["value"] ?? (decimal?)request["sum"] ?? (decimal?)request["count"];

    if (path.StartsWith("/api/v2/cards/"))
    {
      card = cards.FirstOrDefault(a => a.Serial == path.Substring("/api/v2/cards/".Length));
      return card == null ? new { code = 404 } : new { code = 200, balance = Balance(card), discount = card.Template.discount };
    }

    switch (path)
    {
      case "/api/v1/getTemplates":
        return new { error = 0, templates = Templates.Select(a => new { a.id, a.name, a.type }) };
      case "/api/v1/createClient":
        if (string.IsNullOrEmpty(phone) || template == null) return Error(1);
        string userID = Guid.NewGuid().ToString("N");
        clientPhones[userID] = phone;
        return new { error = 0, userID };
      case "/api/v1/createPass":
        if (template == null || !clientPhones.TryGetValue((string)request["userID"] ?? "", out phone)) return Error(2);
        card = new Card { Serial = (cards.Count + 1).ToString("D8"), Phone = phone, Template = template };
        cards.Add(card);
        return new { error = 0, serialNumber = card.Serial };
      case "/api/v1/getClientPassesByPhone":
        return new { error = 0, cards = cards.Where(a => a.Phone == (string)request["phoneNumber"]).Select(Info) };
      case "/api/v1/getPassInfo":
        return card == null ? Error(2) : Info(card);
      case "/api/v1/useReward":
        return card == null ? Error(2) : value == null ? Error(1) : Change(card, -value.Value * StampsPerReward, 0, 0);
      case "/api/v1/usePass":
        if (card == null) return Error(2);
        if (value == null) return Error(1);
        if (card.Template.type == "0") return Change(card, (string)request["status"] == "take" ? -value.Value : value.Value, 0, 0);
        decimal rate = card.Template.type == "1" ? CashbackPercent / 100 : 0;
        return (string)request["action"] switch
        {
          "spendPoints" => Change(card, 0, -value.Value, 0),
          "accruePoints" => Change(card, 0, value.Value, 0),
          "increaseTotalSpentSum" => Change(card, 0, value.Value * rate, value.Value),
          "reduceTotalSpentSum" => Change(card, 0, -value.Value * rate, -value.Value),
          _ => Error(1)
        };
      default:
        return Error(1);
    }
  }

  /// <summary>Adds the changes to the card, or answers error 3 when any of them would go below zero.</summary>
  static object Change(Card card, decimal stamps, decimal points, decimal spent)
  {
    if (card.Stamps + stamps < 0 || card.Points + points < 0 || card.Spent + spent < 0) return Error(3);
    card.Stamps += stamps;
    card.Points += points;
    card.Spent += spent;
    return new { error = 0 };
  }
}
