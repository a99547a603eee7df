// Stand-in for the front program's plug-in API, not the real one: only the types and members that the
// MiviTor plug-in uses, written from its callers. Host.cs holds a small in-memory host for tests and the example.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
  public interface IFrontPlugin : IDisposable { }
  public interface ILog { void Info(string message); void Error(string message); }
  public interface IPaymentDataContext { }

  public static class PluginContext
  {
    public static ILog Log { get; set; }
    public static IOperationService Operations { get; set; }
    public static INotificationService Notifications { get; set; }
  }

  public interface IOperationService
  {
    IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
    IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);
    IDisposable RegisterPaymentSystem(IPaymentProcessor processor);
    IOrder GetOrderById(Guid orderId);
    IEnumerable<IProductCategory> GetProductCategories();
    void AddPayment(IOrder order, IPaymentType type, decimal sum);
  }

  public interface INotificationService
  {
    IObservable<IScreen> ScreenChanged { get; }
    IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }
    IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
  }

  public interface IPaymentProcessor
  {
    string PaymentSystemKey { get; }
    string PaymentSystemName { get; }
    void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
  }
}

namespace Resto.Front.Api.Attributes
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class PluginLicenseModuleIdAttribute(int moduleId) : Attribute { public int ModuleId { get; } = moduleId; }
}

namespace Resto.Front.Api.Data.Assortment
{
  public interface IProductCategory { Guid Id { get; } string Name { get; } }
  public interface IProduct { IProductCategory Category { get; } }
}

namespace Resto.Front.Api.Data.Cheques { public class CashCheque { } }
namespace Resto.Front.Api.Data.Common { public record EntityChangedEventArgs<T>(T Entity); }
namespace Resto.Front.Api.Data.Organization { public interface IPointOfSale { } }
namespace Resto.Front.Api.Data.Security { public interface IUser { } }
namespace Resto.Front.Api.OperationContexts { public interface INavigatingToPaymentScreenOperationContext { } }
namespace Resto.Front.Api.Exceptions { public class PaymentActionFailedException(string message) : Exception(message); }

namespace Resto.Front.Api.Data.Orders
{
  public enum OrderStatus { New, Closed, Deleted }
  public interface IOrderItem { IProduct Product { get; } decimal ResultSum { get; } }
  public interface IOrder
  {
    Guid Id { get; }
    OrderStatus Status { get; }
    IReadOnlyList<IOrderItem> Items { get; }
    IReadOnlyList<IPaymentItem> Payments { get; }
  }
}

namespace Resto.Front.Api.Data.Payments
{
  public interface IPaymentType { Guid Id { get; } }
  public interface IPaymentItem { IPaymentType Type { get; } decimal Sum { get; } }
}

namespace Resto.Front.Api.Data.Screens
{
  public record ScreenName(string Value);
  public interface IScreen { ScreenName Name { get; } IOrder Order { get; } }
}

namespace Resto.Front.Api.Data.View
{
  public enum InputDialogTypes { Number }
  public interface IInputDialogResult { }
  public record NumberInputDialogResult(decimal Number) : IInputDialogResult;
}

namespace Resto.Front.Api.UI
{
  public interface IReceiptPrinter { }
  public interface IViewManager
  {
    void ShowErrorPopup(string message);
    bool ShowYesNoPopup(string title, string message);
    IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);
    /// <summary>Index of the chosen item, -1 when the chooser is dismissed.</summary>
    int ShowChooserPopup(string title, IReadOnlyList<string> items);
  }
}

namespace Resto.Front.Api.Extensions
{
  public static class ViewManagerExtensions
  {
    /// <summary>The chosen item, or default when the chooser is dismissed.</summary>
    public static T ShowChooserPopup<T>(this IViewManager viewManager, string title, IReadOnlyList<T> items, Func<T, string> text)
    {
      int index = viewManager.ShowChooserPopup(title, items.Select(text).ToList());
      return index < 0 ? default : items[index];
    }
  }
}

namespace System.Runtime.CompilerServices { internal static class IsExternalInit { } }
