using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.MiviTor
{
  /// <summary>
  /// The loyalty rules: what an order spends from and earns on its cards.
  /// </summary>
  public static class Helper
  {
    /// <summary>
    /// The template setting of a card, or null when its template is not set up.
    /// </summary>
    static TemplateSetting GetSetting(CardInfo info)
    {
      TemplateSetting setting;
      MiviTor.TemplateSettings.GetData().settings.TryGetValue(info.templateId, out setting);
      return setting;
    }

    /// <summary>
    /// The sum of the order's items whose category (Guid.Empty when none) the setting counts.
    /// </summary>
    static decimal CountedSum(IOrder order, TemplateSetting setting)
    {
      if (setting == null)
      {
        return 0;
      }

      return order.Items.Where(a => setting.productCategories.Contains(a.Product.Category?.Id ?? Guid.Empty)).Sum(a => a.ResultSum);
    }

    /// <summary>
    /// Asks the cashier, per stamp or cashback card with something to spend, whether to spend it, and adds one
    /// payment of paymentType with the money to spend.
    /// </summary>
    public static void SetPaymentTypes(IOperationService os, IPaymentType paymentType, Guid orderId, IViewManager vm)
    {
      var data = MiviTor.OrderData.GetData(orderId);

      if (data == null || paymentType == null)
      {
        return;
      }

      var order = os.GetOrderById(orderId);

      if (order.Payments.Any(a => a.Type.Id == paymentType.Id))
      {
        return;
      }

      decimal total = 0;

      foreach (var card in data.cards)
      {
        var info = Boomerang.GetCardInfo(card.serial, out string error);
        var setting = info == null ? null : GetSetting(info);
        var sum = CountedSum(order, setting);
        decimal count = 0;
        decimal money = 0;

        if (setting != null && info.type == CardType.Shtamps && setting.discount > 0)
        {
          count = Math.Min(info.balance, Math.Ceiling(sum / setting.discount));
          money = Math.Min(count * setting.discount, sum);
        }
        else if (setting != null && info.type == CardType.Cashback)
        {
          count = money = Math.Min(info.balance, Math.Floor(sum * setting.percent / 100));
        }

        card.withdraw = money > 0 && vm.ShowYesNoPopup("Списание", "Списать " + money + " с карты " + card.serial + "?");
        card.spend_count = card.withdraw ? count : 0;
        card.spend_sum = card.withdraw ? money : 0;
        total += card.spend_sum;
      }

      MiviTor.OrderData.Save();

      if (total > 0)
      {
        os.AddPayment(order, paymentType, total);
      }
    }

    /// <summary>
    /// Sends each card's redemption and credit once. With sum 0 no card redeems, and a redeeming card earns
    /// nothing, so that ReturnPass undoes it all.
    /// </summary>
    public static bool Payment(decimal sum, Guid orderId)
    {
      var data = MiviTor.OrderData.GetData(orderId);

      if (data == null || data.processed)
      {
        return true;
      }

      var order = PluginContext.Operations.GetOrderById(orderId);

      foreach (var card in data.cards)
      {
        var info = Boomerang.GetCardInfo(card.serial, out string error);

        if (info != null)
        {
          var setting = GetSetting(info);
          var counted = CountedSum(order, setting);
          card.withdraw = card.withdraw && sum > 0;
          card.earn = card.withdraw ? 0
            : card.type != CardType.Shtamps ? counted
            : setting == null || setting.min == 0 ? 0 : Math.Min(Math.Floor(counted / setting.min), setting.count);
          Boomerang.UsePass(card, out error);
        }

        if (!string.IsNullOrEmpty(error))
        {
          PluginContext.Log.Error(error);
          return false;
        }
      }

      data.processed = true;
      MiviTor.OrderData.Save();
      return true;
    }

    /// <summary>
    /// Gives back what Payment sent, once.
    /// </summary>
    public static bool Refund(Guid orderId)
    {
      var data = MiviTor.OrderData.GetData(orderId);

      if (data == null || !data.processed || data.refunded)
      {
        return true;
      }

      foreach (var card in data.cards)
      {
        Boomerang.ReturnPass(card, out string error);

        if (!string.IsNullOrEmpty(error))
        {
          PluginContext.Log.Error(error);
          return false;
        }
      }

      data.refunded = true;
      MiviTor.OrderData.Save();
      return true;
    }

    /// <summary>
    /// Attaches the cards of the phone to the order.
    /// </summary>
    public static void AddCards(Guid orderId, string phone, out string error)
    {
      var list = Boomerang.GetCards(phone, out error);

      if (list == null)
      {
        return;
      }

      if (list.cards == null || list.cards.Count == 0)
      {
        error = "Карты не найдены";
        return;
      }

      var data = MiviTor.OrderData.GetData(orderId);

      if (data == null)
      {
        data = new OrderData() { orderId = orderId };
        MiviTor.OrderData.GetData().Add(data);
      }

      data.phone = phone;
      data.cards = list.cards.Select(a => new CardActions() { serial = a.serialNumber, type = a.type }).ToList();
      MiviTor.OrderData.Save();
    }

    /// <summary>
    /// Registers the client for the templates set up in Setup, then attaches the new cards to the order.
    /// </summary>
    public static void Register(Guid orderId, Client client, out string error)
    {
      client.templates = MiviTor.TemplateSettings.GetData().settings.Keys.ToList();
      Boomerang.Register(client, out error);

      if (string.IsNullOrEmpty(error))
      {
        AddCards(orderId, client.Phone, out error);
      }
    }

    /// <summary>
    /// What the card button shows of each card of the order.
    /// </summary>
    public static List<BonusCardData> GetBonusCards(Guid orderId, out string error)
    {
      error = null;
      var result = new List<BonusCardData>();
      var data = MiviTor.OrderData.GetData(orderId);
      var order = PluginContext.Operations.GetOrderById(orderId);

      foreach (var card in data?.cards ?? new List<CardActions>())
      {
        var info = Boomerang.GetCardInfo(card.serial, out error);
        var full = info == null ? null : Boomerang.GetCardFullInfo(card.serial, out error);

        if (full == null)
        {
          break;
        }

        result.Add(new BonusCardData()
        {
          PurchaseSum = CountedSum(order, GetSetting(info)),
          Balance = full.balance,
          Discount = full.discount,
          Withdraw = card.spend_sum
        });
      }

      return result;
    }
  }
}
