/*
 * Wraps a dunning candidate as two display lines built from its item's number, recipient, open
 * amount and due date.
 */
using RenmeVik.Application.Dunning;

namespace RenmeVik.AvaloniaPrototype;

public sealed record DunningCandidateRow(DunningCandidate Candidate)
{
    public string Heading =>
        $"{Candidate.Item.Number} · {Candidate.Item.Recipient.Profile.Name} · offen {Candidate.Item.Remaining:N2} EUR";

    public string Summary =>
        $"Fällig {Candidate.Item.DueDate:dd.MM.yyyy} · " +
        (Candidate.Exclusion.Length == 0 ? "Für diese Stufe fällig" : Candidate.Exclusion);
}
