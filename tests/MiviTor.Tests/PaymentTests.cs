using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using Resto.Front.Api.MiviTor.Properties;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Xunit;

namespace Resto.Front.Api.MiviTor.Tests;

/// <summary>
/// With NewOrder's cards: the stamps card spends 4 rewards of 150 on the cakes (550, so 550), the cashback card
/// 10% of drinks and the uncategorised items (1200, so 120 points): 670 in all.
/// </summary>
public class PaymentTests : PluginTest
{
  /// <summary>
  /// Answers are queued for the view manager's prompts in the order they will be asked.
  /// </summary>
  void NavigateToPayment(Order order, params object[] answers)
  {
    foreach (var answer in answers)
    {
      Vm.Answers.Enqueue(answer);
    }

    // Invokes the private handler directly, as the host's notification would.
    Call("NavigatingOnPaymentScreen", ValueTuple.Create<IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext>(order, null, Host, Vm, null));
  }

  /// <summary>
  /// Pays the full 670 against the payment that navigation added.
  /// </summary>
  void Pay(Order order) => Processor.Pay(670, order, order.Payments[0], Guid.NewGuid(), null, null, Host, null, Vm, null);

  [Fact]
  public void NavigatingToPaymentAddsTheLoyaltyPaymentWhenAccepted()
  {
    var order = NewOrder();
    NavigateToPayment(order, true, true);
    // A second visit with no answers queued must not add a second loyalty payment; Single fails on
    // a duplicate.
    NavigateToPayment(order);
    Assert.Equal(670, order.Payments.Single(a => a.Type.Id == Loyalty.Id).Sum);
    Assert.Equal(new decimal[] { 4, 120, 0 }, Cards(order).Select(a => a.spend_count));

    var declined = NewOrder();
    // Declining both prompts leaves the order without any payment.
    NavigateToPayment(declined, false, false);
    Assert.Empty(declined.Payments);
  }

  [Fact]
  public void PayTakesTheSpentRewardsAndPointsOnceOrFails()
  {
    var order = NewOrder();
    NavigateToPayment(order, true, true);
    Pay(order);
    order.Status = OrderStatus.Closed;
    Plugin.CashChequePrinting(order.Id);
    // 6 rewards less the 4 spent leave 2; 200 points less 120 leave 80.
    Assert.Equal(2, Balance(order, CardType.Shtamps));
    Assert.Equal(80, Balance(order, CardType.Cashback));

    var failing = NewOrder();
    NavigateToPayment(failing, true, true);
    // The server is switched only after navigation, so it is the charge inside Pay that fails and
    // surfaces as PaymentActionFailedException.
    Settings.Default.server = DeadServer;
    Assert.Throws<PaymentActionFailedException>(() => Pay(failing));
  }

  [Fact]
  public void ClosingAnOrderCreditsEachCardOnce()
  {
    var order = NewOrder();
    Plugin.CashChequePrinting(order.Id);
    // The repeated call must not credit again.
    Plugin.CashChequePrinting(order.Id);
    // 550 of cakes make 5 stamps, capped at 3; cashback earns 5% of 1200 at the service.
    Assert.Equal(new decimal[] { 3, 1200, 550 }, Cards(order).Select(a => a.earn));
    Assert.Equal(6, Balance(order, CardType.Shtamps));
    // 200 points plus 5% of 1200 (60) give 260.
    Assert.Equal(260, Balance(order, CardType.Cashback));
  }

  [Fact]
  public void ReturningThePaymentOrDeletingTheOrderGivesItBackOnce()
  {
    var paid = NewOrder();
    NavigateToPayment(paid, false, true);
    Pay(paid);
    Processor.ReturnPayment(670, paid.Id, Loyalty.Id, Guid.NewGuid(), null, null, null, Vm, null);
    // The second return must not credit the points again: the balance goes back to the 200 that
    // NewOrder set.
    Processor.ReturnPayment(670, paid.Id, Loyalty.Id, Guid.NewGuid(), null, null, null, Vm, null);
    Assert.Equal(200, Balance(paid, CardType.Cashback));
    Assert.Equal(6, Balance(paid, CardType.Shtamps));

    var closed = NewOrder();
    Plugin.CashChequePrinting(closed.Id);
    // Deleting the order takes back its closing credit, once, even though the event comes twice.
    Call("Watcher_OnOrderDeleted", null, closed);
    Call("Watcher_OnOrderDeleted", null, closed);
    Assert.Equal(200, Balance(closed, CardType.Cashback));
    Assert.Equal(6, Balance(closed, CardType.Shtamps));
  }

  [Fact]
  public void EmergencyCancelStopsRedeemingAndManualPaymentIsRefused()
  {
    var order = NewOrder();
    NavigateToPayment(order, true, true);
    // Cancelling clears the withdraw flag on every card; CollectData then refuses a manually
    // entered loyalty payment.
    Processor.EmergencyCancelPayment(670, order.Id, Loyalty.Id, Guid.NewGuid(), null, null, null, Vm, null);
    Assert.All(Cards(order), a => Assert.False(a.withdraw));
    Assert.Throws<PaymentActionFailedException>(() => Processor.CollectData(order.Id, Loyalty.Id, null, null, Vm, null));
  }

  [Fact]
  public void WatcherRaisesTheOrderEvents()
  {
    var raised = new List<string>();
    var watcher = new OrderWatcher();
    watcher.OnPaymentTypeDeleted += (s, o) => raised.Add("payment deleted");
    watcher.OnOrderClosed += (s, o) => raised.Add("closed");
    watcher.OnOrderDeleted += (s, o) => raised.Add("deleted");
    using var subscription = Host.OrderChanged.Subscribe(watcher);

    var order = new Order();
    // Adding and then clearing the payment makes the next change look like the loyalty payment was
    // removed.
    Host.AddPayment(order, Loyalty, 10);
    order.Payments.Clear();
    Host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
    order.Status = OrderStatus.Closed;
    Host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
    order.Status = OrderStatus.Deleted;
    Host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
    // Each status change raises its own event, once, in the order they happened.
    Assert.Equal(new[] { "payment deleted", "closed", "deleted" }, raised);
  }
}
