// Stand-in for the front program's side, not the real one: orders, payment types and product categories in memory,
// notifications as Rx subjects, a console log, a view manager answering from a queue, and a licence check that refuses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
  public record ProductCategory(Guid Id, string Name) : IProductCategory;
  public record Product(IProductCategory Category) : IProduct;
  public record OrderItem(IProduct Product, decimal ResultSum) : IOrderItem;
  public record PaymentType(Guid Id, string PaymentSystemKey) : IPaymentType;
  public record PaymentItem(IPaymentType Type, decimal Sum) : IPaymentItem;
  public record Screen(ScreenName Name, IOrder Order) : IScreen;

  public class Order : IOrder
  {
    public Guid Id { get; } = Guid.NewGuid();
    public OrderStatus Status { get; set; }
    public List<IOrderItem> Items { get; } = new();
    public List<IPaymentItem> Payments { get; } = new();
    IReadOnlyList<IOrderItem> IOrder.Items => Items;
    IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
  }

  /// <summary>The licence server's stand-in: it refuses every module.</summary>
  public static class Licensing
  {
    public static bool IsModuleLicensed(int moduleId) => false;
  }

  public class ConsoleLog : ILog
  {
    public void Info(string message) => Console.WriteLine("INFO  " + message);
    public void Error(string message) => Console.WriteLine("ERROR " + message);
  }

  /// <summary>Answers each question with the next queued answer: bool for yes/no, a decimal or null for a
  /// number, the text of an item or null (dismissed) for a chooser. Error popups are kept in Errors.</summary>
  public class QueueViewManager : IViewManager
  {
    public Queue<object> Answers { get; } = new();
    public List<string> Errors { get; } = new();
    public void ShowErrorPopup(string message) => Errors.Add(message);
    public bool ShowYesNoPopup(string title, string message) => (bool)Answers.Dequeue();
    public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type) => Answers.Dequeue() is decimal n ? new NumberInputDialogResult(n) : null;
    public int ShowChooserPopup(string title, IReadOnlyList<string> items) => items.ToList().IndexOf(Answers.Dequeue() as string);
  }

  public class FrontHost : IOperationService, INotificationService
  {
    public List<Order> Orders { get; } = new();
    public List<PaymentType> PaymentTypes { get; } = new();
    public List<ProductCategory> Categories { get; } = new();
    public Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> MenuButtons { get; } = new();
    public List<IPaymentProcessor> PaymentProcessors { get; } = new();
    public Subject<IScreen> ScreenChanged { get; } = new();
    public Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; } = new();
    public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new();

    IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
    IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> INotificationService.NavigatingToPaymentScreen => NavigatingToPaymentScreen;
    IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;

    public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) => PaymentTypes.Where(a => a.PaymentSystemKey == paymentSystemKey);
    public IOrder GetOrderById(Guid orderId) => Orders.First(a => a.Id == orderId);
    public IEnumerable<IProductCategory> GetProductCategories() => Categories;

    public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback)
    {
      MenuButtons.Add(caption, callback);
      return Disposable.Create(() => MenuButtons.Remove(caption));
    }

    public IDisposable RegisterPaymentSystem(IPaymentProcessor processor)
    {
      PaymentProcessors.Add(processor);
      return Disposable.Create(() => PaymentProcessors.Remove(processor));
    }

    /// <summary>Adds the payment and tells the subscribers that the order changed.</summary>
    public void AddPayment(IOrder order, IPaymentType type, decimal sum)
    {
      ((Order)order).Payments.Add(new PaymentItem(type, sum));
      OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
    }
  }
}
