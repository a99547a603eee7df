/*
 * Checks that cards are attached to an order by the client's phone and then listed with purchase
 * sums, balances, withdrawals and discounts taken from the template settings.
 */
using Resto.Front.Api.Host;
using Xunit;

namespace Resto.Front.Api.MiviTor.Tests;

public class CardTests : PluginTest
{
  [Fact]
  public void CardsAreAttachedByPhoneAndShown()
  {
    var unknown = new Order();
    Host.Orders.Add(unknown);
    // An unknown phone reports an error and stores no order data.
    Helper.AddCards(unknown.Id, Guid.NewGuid().ToString("N"), out string error);
    Assert.Equal("Карты не найдены", error);
    Assert.Null(MiviTor.OrderData.GetData(unknown.Id));

    var order = NewOrder();
    Assert.Equal(3, new ListStorage<OrderData>(Files + "_orders.json").GetData(order.Id).cards.Count);
    // Changed in memory only; it shows up as the cashback card's Withdraw of 120.
    Cards(order)[1].spend_sum = 120;

    var shown = Helper.GetBonusCards(order.Id, out error);
    Assert.Equal(new decimal[] { 550, 1200, 550 }, shown.Select(a => a.PurchaseSum));
    Assert.Equal(new decimal[] { 6, 200, 0 }, shown.Select(a => a.Balance));
    Assert.Equal(new decimal[] { 0, 120, 0 }, shown.Select(a => a.Withdraw));
    Assert.Equal(new[] { null, null, "5%" }, shown.Select(a => a.Discount));
  }
}
