using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Resto.Front.Api;
using Resto.Front.Api.Host;
using Resto.Front.Api.MiviTor.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.MiviTor.Tests;

/// <summary>
/// What the plug-in's constructor sets up, without WPF: the stand-in host, the storages in files of this test,
/// the payment processor, and the loyalty stand-in on a free port. Templates: 1 stamps, 2 cashback, 3 discount.
/// </summary>
public abstract class PluginTest : IDisposable
{
  static readonly LoyaltyServer Service = Start();
  protected const string DeadServer = "http://localhost:1/";
  protected readonly FrontHost Host = new();
  protected readonly QueueViewManager Vm = new();
  protected readonly MiviTor Plugin = (MiviTor)RuntimeHelpers.GetUninitializedObject(typeof(MiviTor));
  internal readonly TortetorPaymentProcessor Processor = new();
  protected readonly PaymentType Loyalty = new(Guid.NewGuid(), "Tortetor");
  protected readonly ProductCategory Drinks = new(Guid.NewGuid(), "Напитки"), Cakes = new(Guid.NewGuid(), "Торты");
  protected readonly string Files = Guid.NewGuid().ToString("N");

  static LoyaltyServer Start()
  {
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return new LoyaltyServer($"http://localhost:{port}/");
  }

  protected PluginTest()
  {
    Settings.Default.server = Settings.Default.server_v2 = Service.Prefix;
    PluginContext.Log = new ConsoleLog();
    PluginContext.Operations = Host;
    PluginContext.Notifications = Host;
    Host.PaymentTypes.Add(Loyalty);
    Host.Categories.AddRange(new[] { Drinks, Cakes });
    MiviTor.TemplateSettings = new Storage<BoomerangSetting>(Files + "_templates.json");
    MiviTor.OrderData = new ListStorage<OrderData>(Files + "_orders.json");
    typeof(MiviTor).GetField("discountPaymentProcessor", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Processor);
    MiviTor.TemplateSettings.GetData().settings = new Dictionary<int, TemplateSetting>
    {
      [1] = new() { productCategories = new() { Cakes.Id }, min = 100, count = 3, discount = 150 },
      [2] = new() { productCategories = new() { Drinks.Id, Guid.Empty }, percent = 10 },
      [3] = new() { productCategories = new() { Cakes.Id } },
    };
  }

  /// <summary>
  /// An order of cakes 550, drinks 200 and 1000 with no category, with the cards of a new client attached:
  /// stamps with 30 stamps (6 rewards), cashback with 200 points (4000 spent) and discount.
  /// </summary>
  protected Order NewOrder()
  {
    var order = new Order();
    order.Items.Add(new OrderItem(new Product(Cakes), 550));
    order.Items.Add(new OrderItem(new Product(Drinks), 200));
    order.Items.Add(new OrderItem(new Product(null), 1000));
    Host.Orders.Add(order);
    Helper.Register(order.Id, new Client { Phone = Guid.NewGuid().ToString("N") }, out string error);
    Assert.Null(error);
    foreach (var card in Cards(order).Take(2))
    {
      Boomerang.UsePass(new CardActions { serial = card.serial, type = card.type, earn = card.type == CardType.Shtamps ? 30 : 4000 }, out error);
      Assert.Null(error);
    }
    return order;
  }

  protected static List<CardActions> Cards(Order order) => MiviTor.OrderData.GetData(order.Id).cards;

  protected static decimal Balance(Order order, CardType type) => Boomerang.GetCardInfo(Cards(order).Single(a => a.type == type).serial, out _).balance;

  /// <summary>Calls a private method of the plug-in, as the notifications that its constructor subscribes do.</summary>
  protected void Call(string method, params object[] args) => typeof(MiviTor).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Plugin, args);

  public void Dispose()
  {
    foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, Files + "*"))
    {
      File.Delete(file);
    }
  }
}
