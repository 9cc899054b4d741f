using System.Collections.Generic;
using RenmeVik.Application.Reports;

namespace RenmeVik.Application.Business;

/// <summary>EÜR-Bericht: Positionen plus Posten, die keiner Position zugeordnet sind.</summary>
public sealed record EuerReport(ExportTable Table, IReadOnlyList<string> Unassigned);
