/*
 * Immutable record of one EÜR adjustment with year, position, treatment, amount and evidence.
 */
using System;
using RenmeVik.Domain.Business;

namespace RenmeVik.Application.Business;

public sealed record EuerAdjustment(
    Guid Id,
    int Year,
    string Position,
    string Description,
    EuerTreatment Treatment,
    decimal Amount,
    string Evidence);
