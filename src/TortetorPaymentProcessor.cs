/*
 * Implements the payment system registered under the key "Tortetor". Cashiers cannot add its
 * payments by hand, because CollectData always throws. Pay and ReturnPayment pass the order id to
 * Helper.Payment and Helper.Refund and turn a false result into PaymentActionFailedException, the
 * type this class uses to report a failed payment action. EmergencyCancelPayment clears the
 * withdraw flag on each card action stored for the order. The silent variants either do nothing or
 * throw NotSupportedException.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.MiviTor
{
  /// <summary>
  /// Deriving from MarshalByRefObject lets the processor be called by reference across application
  /// domains.
  /// </summary>
  sealed class TortetorPaymentProcessor : MarshalByRefObject, IPaymentProcessor
  {
    /// <summary>
    /// This key is also what MiviTor.DiscountType uses to find the matching payment type.
    /// </summary>
    public string PaymentSystemKey => "Tortetor";
    public string PaymentSystemName => "Tortetor";

    /// <summary>
    /// Returning false keeps the host off the silent payment path.
    /// </summary>
    public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => false;
    public void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => throw new PaymentActionFailedException("Нельзя добавлять вручную");
    public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      try
      {
        // A null orderId or a null cards list ends in the general catch, so both surface as
        // PaymentActionFailedException.
        var order = MiviTor.OrderData.GetData(orderId.Value);

        foreach (var item in order.cards)
        {
          // Nothing here saves OrderData or calls the service; only the flags on the loaded record
          // change.
          item.withdraw = false;
        }
      }
      catch(PaymentActionFailedException ex)
      {
        // A PaymentActionFailedException is rethrown as is. Anything else is wrapped in one that
        // keeps the original message.
        PluginContext.Log.Error(ex.ToString());
        throw;
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        throw new PaymentActionFailedException(ex.Message);
      }
    }
    public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) => throw new NotSupportedException();
    public void OnPaymentAdded(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
    public void OnPaymentDeleting(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }
    public bool OnPreliminaryPaymentEditing(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;
    public void Pay(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      try
      {
        // The sum here is the amount the host asks this payment to cover.
        if (!Helper.Payment(sum, order.Id))
        {
          throw new PaymentActionFailedException("Не удалось списать бонусы");
        }
      }
      catch(PaymentActionFailedException ex)
      {
        PluginContext.Log.Error(ex.ToString());
        throw;
      }
      catch(Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        throw new PaymentActionFailedException(ex.Message);
      }
    }

    public void PaySilently(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }

    public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      // Unlike Pay, exceptions from a null orderId or from Helper.Refund are not wrapped.
      if (!Helper.Refund(orderId.Value))
      {
        throw new PaymentActionFailedException("Не удалось вернуть списание");
      }
    }
    /// <summary>
    /// The silent return and the return without an order are not supported and always throw.
    /// </summary>
    public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) => throw new NotSupportedException();
    public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager) => throw new NotSupportedException();
  }
}
