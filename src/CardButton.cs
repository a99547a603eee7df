using Resto.Front.Api.Data.Screens;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Resto.Front.Api.MiviTor
{
  /// <summary>
  /// Small topmost window over the front's screens: it attaches or registers cards for the screen's order, or
  /// shows the cards attached to it. It hides on screens without an order.
  /// </summary>
  public class CardButton : Window
  {
    readonly StackPanel panel = new StackPanel() { Margin = new Thickness(4) };
    Guid orderId;

    public CardButton()
    {
      Title = "Tortetor";
      Topmost = true;
      ShowInTaskbar = false;
      WindowStyle = WindowStyle.ToolWindow;
      SizeToContent = SizeToContent.WidthAndHeight;
      Content = panel;
    }

    public void ShowAdd(IScreen screen)
    {
      if (!Open(screen))
      {
        return;
      }

      var phone = AddField("Телефон");
      var surname = AddField("Фамилия");
      var name = AddField("Имя");
      var birthday = AddField("Дата рождения (дд.мм.гггг)");

      AddButton("Найти карты", () =>
      {
        Helper.AddCards(orderId, phone.Text, out string error);
        return error;
      });
      AddButton("Зарегистрировать", () =>
      {
        Helper.Register(orderId, new Client() { Phone = phone.Text, Surname = surname.Text, Name = name.Text, Birthday = birthday.Text }, out string error);
        return error;
      });
    }

    public void ShowOpen(IScreen screen)
    {
      if (Open(screen))
      {
        ShowCards();
      }
    }

    void ShowCards()
    {
      var cards = Helper.GetBonusCards(orderId, out string error);
      ShowError(error);
      panel.Children.Clear();

      foreach (var card in cards)
      {
        panel.Children.Add(new BonusCard(card));
      }
    }

    /// <summary>
    /// Clears the window for the screen's order and shows it, or hides it when the screen has no order.
    /// </summary>
    bool Open(IScreen screen)
    {
      panel.Children.Clear();

      if (screen.Order == null)
      {
        Hide();
        return false;
      }

      orderId = screen.Order.Id;
      Show();
      return true;
    }

    TextBox AddField(string caption)
    {
      var field = new TextBox() { MinWidth = 200 };
      panel.Children.Add(new Label() { Content = caption });
      panel.Children.Add(field);
      return field;
    }

    /// <summary>
    /// A button whose action returns an error or null; on success it shows the order's cards.
    /// </summary>
    void AddButton(string caption, Func<string> action)
    {
      var button = new Button() { Content = caption, Margin = new Thickness(0, 4, 0, 0) };
      button.Click += (s, e) =>
      {
        var error = action();
        ShowError(error);

        if (string.IsNullOrEmpty(error))
        {
          ShowCards();
        }
      };
      panel.Children.Add(button);
    }

    static void ShowError(string error)
    {
      if (!string.IsNullOrEmpty(error))
      {
        MessageBox.Show(error, "Tortetor");
      }
    }
  }
}
