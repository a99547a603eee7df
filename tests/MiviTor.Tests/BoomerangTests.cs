using Resto.Front.Api.MiviTor.Properties;
using Xunit;

namespace Resto.Front.Api.MiviTor.Tests;

public class BoomerangTests : PluginTest
{
  [Fact]
  public void CardLivesThroughRegisterFindUseAndReturn()
  {
    Assert.Equal(new[] { "0", "1", "2" }, Boomerang.GetTemplates(out string error).Select(a => a.type));
    // A fresh phone per run keeps this client apart from those of other tests.
    string phone = Guid.NewGuid().ToString("N");
    Boomerang.Register(new Client { Phone = phone, Birthday = "05.03.1990", templates = new() { 1, 2 } }, out error);
    var cards = Boomerang.GetCards(phone, out error).cards;
    Assert.Equal(new[] { CardType.Shtamps, CardType.Cashback }, cards.Select(a => a.type));

    var stamps = new CardActions { serial = cards[0].serialNumber, type = CardType.Shtamps, earn = 7 };
    var cashback = new CardActions { serial = cards[1].serialNumber, type = CardType.Cashback, earn = 1000 };
    // With withdraw set, spend_count is taken off the card and earn is credited in the same call.
    var spend = new CardActions { serial = cashback.serial, type = CardType.Cashback, withdraw = true, spend_count = 20, earn = 1000 };
    var redeem = new CardActions { serial = stamps.serial, type = CardType.Shtamps, withdraw = true, spend_count = 1, earn = 4 };
    Boomerang.UsePass(stamps, out error);
    Boomerang.UsePass(cashback, out error);
    Boomerang.UsePass(spend, out error);
    Boomerang.UsePass(redeem, out error);
    // The two reads use different lookups but must agree on the balances these four calls left.
    Assert.Equal(1, Boomerang.GetCardInfo(stamps.serial, out error).balance);
    Assert.Equal(80, Boomerang.GetCardFullInfo(cashback.serial, out error).balance);

    // Both steps come back: 7 - 5 + 4 stamps less 4 leave 2, no reward; 80 points plus 20 less 50 leave 50.
    Boomerang.ReturnPass(spend, out error);
    Assert.Equal(50, Boomerang.GetCardInfo(cashback.serial, out error).balance);
    Boomerang.ReturnPass(redeem, out error);
    Boomerang.ReturnPass(cashback, out error);
    Assert.Equal(new decimal[] { 0, 0 }, Boomerang.GetCards(phone, out error).cards.Select(a => a.balance));
    // Each call overwrites error, so this only checks the last GetCards.
    Assert.Null(error);
  }

  [Fact]
  public void ServiceFailuresComeBackThroughError()
  {
    // The two lookups report different codes for the same unknown serial.
    Assert.Null(Boomerang.GetCardInfo("unknown", out string error));
    Assert.Equal("Error code: 2", error);
    Assert.Null(Boomerang.GetCardFullInfo("unknown", out error));
    Assert.Equal("Error code: 404", error);
    // A redemption beyond the balance fails, though the credit after it would pass.
    foreach (var card in Cards(NewOrder()).Take(2))
    {
      Boomerang.UsePass(new CardActions { serial = card.serial, type = card.type, withdraw = true, spend_count = 1000, earn = 100 }, out error);
      Assert.Equal("Error code: 3", error);
    }

    // Nothing listens on port 1 of localhost, so the request fails before reaching any service;
    // only a non-empty message is required.
    Settings.Default.server = DeadServer;
    Assert.Null(Boomerang.GetTemplates(out error));
    Assert.NotEmpty(error);
  }
}
