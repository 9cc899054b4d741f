namespace RenmeVik.Domain.Business;

/// <summary>Einnahmen-Belegnummernserie: je Jahr ab 1 (GoBD).</summary>
public sealed record NumberSeries(SalesKind Kind, string Prefix, int Year, int Next = 1);
