using System;

namespace Albatross.App.ViewModels;

/// <summary>Opción del filtro de depósito del listado de stock; <c>Id</c> nulo = todos los depósitos.</summary>
public sealed record DepositoFilterOption(Guid? Id, string Name);
