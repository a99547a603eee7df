/*
 * Runs the settings dialog on scripted answers and reads what it saved; checks that an unreachable
 * service shows one error and writes nothing; and checks that order flags survive a reload from
 * the file.
 */
using Resto.Front.Api.MiviTor.Properties;
using Xunit;

namespace Resto.Front.Api.MiviTor.Tests;

public class SetupTests : PluginTest
{
  [Fact]
  public void SetupSavesTheChosenSettingsWhenTheChooserIsDismissed()
  {
    // Starts from empty settings so that only the answers below decide what is saved.
    MiviTor.TemplateSettings.GetData().settings.Clear();
    // Stamps for cakes and no category; cashback for all, then drinks toggled off again.
    foreach (var answer in new object[] { "Штампы", false, "Торты", "Без категории", null, 100m, 3m, 150m, "Кэшбэк", true, 10m, "Кэшбэк", false, "Напитки ✔", null, 20m, null })
    {
      Vm.Answers.Enqueue(answer);
    }

    // Setup takes the queued answers in order; a null closes the chooser that is open.
    Plugin.Setup(Vm, null);

    var saved = new Storage<BoomerangSetting>(Files + "_templates.json").GetData().settings;
    Assert.Equal(new[] { Cakes.Id, Guid.Empty }, saved[1].productCategories);
    Assert.Equal(new[] { 100, 3, 150 }, new[] { saved[1].min, saved[1].count, saved[1].discount });
    // The drinks category toggled off is gone; the no-category and cakes entries stay.
    Assert.Equal(new[] { Guid.Empty, Cakes.Id }, saved[2].productCategories);
    Assert.Equal(20, saved[2].percent);
    // Every scripted answer was taken, so the dialog asked exactly these questions.
    Assert.Empty(Vm.Answers);
  }

  [Fact]
  public void SetupShowsTheErrorAndSavesNothingWithoutTheService()
  {
    Settings.Default.server = DeadServer;
    Plugin.Setup(Vm, null);
    Assert.Single(Vm.Errors);
    // No storage file exists, so nothing was saved.
    Assert.Empty(Directory.GetFiles(AppContext.BaseDirectory, Files + "*"));
  }

  [Fact]
  public void OrderFlagsSurviveAReload()
  {
    var id = Guid.NewGuid();
    MiviTor.OrderData.GetData().Add(new OrderData { orderId = id, processed = true, refunded = true });
    MiviTor.OrderData.Save();

    var reloaded = new ListStorage<OrderData>(Files + "_orders.json");
    Assert.True(reloaded.GetData(id).processed && reloaded.GetData(id).refunded);
    // A missing id reads back as null, not as an empty record.
    Assert.Null(reloaded.GetData(Guid.NewGuid()));
  }
}
