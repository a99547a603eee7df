/*
 * Hosts a WPF card view whose bindings read the purchase sum, balance, withdrawal and discount
 * from the BonusCardData passed in.
 */
using System.Windows.Controls;

namespace Resto.Front.Api.MiviTor
{
  public partial class BonusCard : UserControl
  {
    public BonusCard(BonusCardData data)
    {
      InitializeComponent();
      DataContext = data;
    }
  }

  public class BonusCardData
  {
    public decimal PurchaseSum { get; set; }
    public decimal Balance { get; set; }
    public decimal Withdraw { get; set; }
    public string Discount { get; set; }
  }
}
