namespace Plugin.App.Models.SailPlay;

using System;
using Plugin.App.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

/// <summary>
/// Товар для добавления в заказ.
/// </summary>
public class AddProductItem {
  /// <summary>
  /// Идентификатор.
  /// </summary>
  public Guid Id { get; set; }

  /// <summary>
  /// Название.
  /// </summary>
  public string Name { get; set; }

  /// <summary>
  /// Цена.
  /// </summary>
  public decimal Price { get; set; }

  /// <summary>
  /// Заказ.
  /// </summary>
  public IOrder Order { get; set; }

  /// <summary>
  /// Учётные данные.
  /// </summary>
  public ICredentials Credentials { get; set; }

  /// <summary>
  /// Сервис операций.
  /// </summary>
  public IOperationService OperationService { get; set; }

  /// <summary>
  /// Сервис представлений.
  /// </summary>
  public IViewService ViewService { get; set; }

  /// <summary>
  /// Экран.
  /// </summary>
  public IScreen Screen { get; set; }
}
