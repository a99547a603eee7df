/*
 * The plugin entry point wires the loyalty integration into the host. The constructor makes sure a
 * WPF dispatcher exists and builds the card button on it. It then registers the settings menu
 * button, the screen and payment-screen subscriptions, the payment processor and an order watcher,
 * and loads the two JSON stores. Closing an order runs Helper.Payment with the sum of this
 * plugin's payment type, with Helper.Refund as the fallback; deleting an order calls
 * Helper.Refund. Setup edits the per-template categories and limits kept in TemplateSettings.
 * Dispose releases the subscriptions and stops the dispatcher only when it was started here.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace Resto.Front.Api.MiviTor
{
  [PluginLicenseModuleId(21047418)]
  public class MiviTor : IFrontPlugin, IDisposable, IObserver<IScreen>
  {
    public static Storage<BoomerangSetting> TemplateSettings { get; internal set; }
    public static ListStorage<OrderData> OrderData { get; internal set; }
    /// <summary>
    /// Resolved on every access as the first active payment type registered under the processor's
    /// key, or null when there is none. It depends on discountPaymentProcessor, which the
    /// constructor sets.
    /// </summary>
    public static IPaymentType DiscountType => PluginContext.Operations.GetActivePaymentTypes(discountPaymentProcessor.PaymentSystemKey).FirstOrDefault();
    private CardButton cardButton;

    public MiviTor()
    {
      // This must run before the Dispatcher.Invoke below, because that call reads
      // Application.Current.
      InitializeUiDispatcher();

      // CardButton is built on the application's dispatcher thread, the same thread OnNext later
      // uses to call it.
      Application.Current.Dispatcher.Invoke(new Action(() =>
      {
        cardButton = new CardButton();
      }));

      subscriptions = new List<IDisposable>();
      subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Tortetor: настройка", (callback) => Setup(callback.Item1, callback.Item2) ));
      subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(this));
      subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingOnPaymentScreen));

      discountPaymentProcessor = new TortetorPaymentProcessor();
      subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(discountPaymentProcessor));

      OrderWatcher watcher = new OrderWatcher();
      watcher.OnPaymentTypeDeleted += Watcher_OnPaymentTypeDeleted;
      watcher.OnOrderDeleted += Watcher_OnOrderDeleted;
      watcher.OnOrderClosed += Watcher_OnOrderClosed;
      subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(watcher));

      TemplateSettings = new Storage<BoomerangSetting>("template_settings.json");
      OrderData = new ListStorage<OrderData>("settings.json");

      // A fresh template_settings.json has no settings map. Creating and saving an empty one lets
      // Setup index into it without null checks.
      if (TemplateSettings.GetData().settings == null)
      {
        TemplateSettings.GetData().settings = new Dictionary<int, TemplateSetting>();
        TemplateSettings.Save();
      }
    }

    private void Watcher_OnOrderClosed(object sender, IOrder e)
    {
      CashChequePrinting(e.Id);
    }

    private void Watcher_OnOrderDeleted(object sender, IOrder e)
    {
      try
      {
        Helper.Refund(e.Id);
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    private void Watcher_OnPaymentTypeDeleted(object sender, IOrder e)
    {
    }

    /// <summary>
    /// Always returns null. The sum is 0 when the order has no payment of DiscountType, and that 0
    /// is still passed to Helper.Payment. Exceptions are logged and not rethrown.
    /// </summary>
    public CashCheque CashChequePrinting(Guid orderId)
    {
      try
      {
        var payment = PluginContext.Operations.GetOrderById(orderId).Payments.FirstOrDefault(a => a.Type.Id == DiscountType.Id);
        var sum = payment?.Sum ?? 0;

        // A false result from Helper.Payment triggers Helper.Refund for the same order.
        if (!Helper.Payment(sum, orderId))
        {
          Helper.Refund(orderId);
        }

        return null;
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        return null;
      }
    }

    /// <summary>
    /// Before the payment screen opens, Helper.SetPaymentTypes receives the operation service, this
    /// plugin's payment type, the order id and the view manager.
    /// </summary>
    private void NavigatingOnPaymentScreen((IOrder, Data.Organization.IPointOfSale, IOperationService, IViewManager, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext) tuple) => Helper.SetPaymentTypes(tuple.Item3, DiscountType, tuple.Item1.Id, tuple.Item4);

    /// <summary>
    /// Loops until the chooser is cancelled, editing one template per pass, and saves
    /// TemplateSettings once at the end. A template fetch error shows a popup and saves nothing.
    /// </summary>
    public void Setup(IViewManager vm, IReceiptPrinter rp)
    {
      var templates = Boomerang.GetTemplates(out string error);

      if (!string.IsNullOrEmpty(error))
      {
        vm.ShowErrorPopup(error);
        return;
      }

      var categories = PluginContext.Operations.GetProductCategories().ToList();
      // The EmptyCategory at index 0 is part of the list, so its Id is stored too when all
      // categories are applied.
      categories.Insert(0, new EmptyCategory());
      while (true)
      {
        var template = vm.ShowChooserPopup("Выберите шаблон для настройки", templates, a => a.name);

        if (template == null)
        {
          break;
        }

        TemplateSetting setting = TemplateSettings.GetData().settings.ContainsKey(template.id) ? TemplateSettings.GetData().settings[template.id] : null;

        if (setting == null)
        {
          TemplateSettings.GetData().settings.Add(template.id, new TemplateSetting() 
          {
            productCategories = new List<Guid>()
          });

          setting = TemplateSettings.GetData().settings[template.id];
        }

        if (vm.ShowYesNoPopup("Выберите", "Применять настройки для всех категорий?"))
        {
          setting.productCategories = categories.Select(a=> a.Id).ToList();
        }
        else
        {
          setting.productCategories = GetCategories(vm, categories, setting.productCategories);
        }

        // Template type "0" gets stamp limits, type "1" gets a percent limit, and other types keep
        // only their categories. A cancelled or non-number dialog stores 0, and the cast truncates
        // decimals, e.g. 150.7 becomes 150.
        if (template.type == "0")
        {
          setting.min = (int)((vm.ShowInputDialog("Введите сумму продажи для начисления штампа", InputDialogTypes.Number) as NumberInputDialogResult)?.Number ?? 0);
          setting.count = (int)((vm.ShowInputDialog("Введите максимальное количество штампов на один заказ", InputDialogTypes.Number) as NumberInputDialogResult)?.Number ?? 0);
          setting.discount = (int)((vm.ShowInputDialog("Введите максимальную сумму скидки за одну награду", InputDialogTypes.Number) as NumberInputDialogResult)?.Number ?? 0);
        }
        if (template.type == "1")
        {
          setting.percent = (int)((vm.ShowInputDialog("Введите максимальный процент списания", InputDialogTypes.Number) as NumberInputDialogResult)?.Number ?? 0);
        }
      }

      TemplateSettings.Save();
    }

    /// <summary>
    /// The button is updated through the dispatcher, so it runs on the thread that created it. The
    /// CashRegistration screen gets ShowOpen and any other screen gets ShowAdd. Exceptions on
    /// either thread are logged and not passed back to the notification source.
    /// </summary>
    public void OnNext(IScreen screen)
    {
      try
      {
        Application.Current.Dispatcher.Invoke(new Action(()=> 
        {
          try
          {
              if (screen.Name.Value == "CashRegistration")
              {
                cardButton.ShowOpen(screen);
              }
              else
              {
                cardButton.ShowAdd(screen);
              }
          }
          catch (Exception ex)
          {
            PluginContext.Log.Error(ex.ToString());
          }
        }));
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    /// <summary>
    /// Each pick toggles a category, shown with a check mark when selected. Cancelling returns the
    /// same list instance, which has been edited in place.
    /// </summary>
    private List<Guid> GetCategories(IViewManager vm, IReadOnlyList<IProductCategory> categories, List<Guid> productCategories)
    {
      while (true)
      {
        var category = vm.ShowChooserPopup("Выберите категории, которые будут применяться в данном шаблоне", categories, a => productCategories.Contains(a.Id) ? a.Name + " ✔" : a.Name);

        if (category == null)
        {
          return productCategories;
        }

        if (productCategories.Contains(category.Id))
        {
          productCategories.Remove(category.Id);
        }
        else
        {
          productCategories.Add(category.Id);
        }
      }
    }

    /// <summary>
    /// Stops the dispatcher first, then disposes the subscriptions, skipping null entries.
    /// </summary>
    public void Dispose()
    {
      ShutdownUiDispatcher();
      if (subscriptions != null)
      {
        foreach (var subscription in subscriptions)
        {
          if (subscription != null)
          {
            subscription.Dispose();
          }
        }
      }
    }

    /// <summary>
    /// When the host has no WPF Application, one is started on a dedicated STA thread, and only that one is shut
    /// down at dispose. OnExplicitShutdown keeps its dispatcher alive with no open windows.
    /// </summary>
    private static void InitializeUiDispatcher()
    {
      // An existing Application means the host owns the dispatcher, so ownsUiDispatcher stays
      // false and Dispose leaves it running.
      if (Application.Current != null) return;
      ownsUiDispatcher = true;
      using (var uiThreadStartedSignal = new ManualResetEvent(false))
      {
        var thread = new Thread(() =>
        {
          var app = new Application();
          app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

          StartupEventHandler startupHandler = null;
          // The handler removes itself after signalling, so it fires once.
          startupHandler = (s, e) => {
            uiThreadStartedSignal.Set();
            app.Startup -= startupHandler;
          };
          app.Startup += startupHandler;

          app.Run();
        });

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the constructor until Startup has run on the new thread, so the dispatcher is
        // running before CardButton is created on it.
        uiThreadStartedSignal.WaitOne();
      }
    }

    private static void ShutdownUiDispatcher()
    {
      // BeginInvokeShutdown queues the shutdown and returns without waiting for it.
      if (ownsUiDispatcher) Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
    }

    static TortetorPaymentProcessor discountPaymentProcessor;
    static bool ownsUiDispatcher;
    readonly List<IDisposable> subscriptions;

    /// <summary>
    /// Errors and completion of the screen stream are ignored.
    /// </summary>
    public void OnError(Exception error)
    {
    }

    public void OnCompleted()
    {
    }
  }
}
