/*
 * Maps an account for one year to a position, with a description and treatment.
 */
namespace RenmeVik.Domain.Business;

public sealed record EuerMapping(
    Guid AccountId,
    int Year,
    string Position,
    string Description,
    EuerTreatment Treatment);
