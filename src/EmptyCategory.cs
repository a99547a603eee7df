using Resto.Front.Api.Data.Assortment;
using System;

namespace Resto.Front.Api.MiviTor
{
  /// <summary>
  /// Stands for products with no category.
  /// </summary>
  public class EmptyCategory : IProductCategory
  {
    public Guid Id => Guid.Empty;
    public string Name => "Без категории";
  }
}
