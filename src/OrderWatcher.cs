using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.MiviTor
{
  /// <summary>
  /// Turns the order notifications into the plug-in's events. It remembers the orders that carry a payment of
  /// MiviTor.DiscountType, so it can tell when that payment is gone.
  /// </summary>
  public class OrderWatcher : IObserver<EntityChangedEventArgs<IOrder>>
  {
    public event EventHandler<IOrder> OnOrderClosed;
    public event EventHandler<IOrder> OnOrderDeleted;
    public event EventHandler<IOrder> OnPaymentTypeDeleted;

    readonly HashSet<Guid> withPayment = new HashSet<Guid>();

    public void OnNext(EntityChangedEventArgs<IOrder> value)
    {
      try
      {
        var order = value.Entity;
        var type = MiviTor.DiscountType;

        if (type != null && order.Payments.Any(a => a.Type.Id == type.Id))
        {
          withPayment.Add(order.Id);
        }
        else if (withPayment.Remove(order.Id))
        {
          OnPaymentTypeDeleted?.Invoke(this, order);
        }

        if (order.Status == OrderStatus.Closed)
        {
          OnOrderClosed?.Invoke(this, order);
        }
        else if (order.Status == OrderStatus.Deleted)
        {
          OnOrderDeleted?.Invoke(this, order);
        }
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    public void OnError(Exception error)
    {
    }

    public void OnCompleted()
    {
    }
  }
}
