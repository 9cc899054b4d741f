/*
 * Immutable records describing an Elster setup: a versioned profile and its draft, self-test cases
 * comparing expected with actual amounts, and a payload bundling profile, preparation and
 * self-test.
 */
namespace RenmeVik.Application.Elster;

public sealed record ElsterProfile(Guid Id, int Version, string ManufacturerId, bool RegistrationConfirmed, bool TermsReviewed, string SourceNote, EricPackageEvidence Package);
/// <summary>
/// Holds the same fields as ElsterProfile except Id and Version.
/// </summary>
public sealed record ElsterProfileDraft(string ManufacturerId, bool RegistrationConfirmed, bool TermsReviewed, string SourceNote, EricPackageEvidence Package);
public sealed record ElsterSelfTestCase(string Name, bool Passed, decimal Expected, decimal Actual, string Details);
public sealed record ElsterSelfTest(string Rules, IReadOnlyList<ElsterSelfTestCase> Cases);
/// <summary>
/// Unless given, the validation status stays "NICHT AUSGEFÜHRT" and Transmitted stays false.
/// </summary>
public sealed record ElsterPayload(string Kind, ElsterProfile Profile, Domain.Elster.ElsterPreparation Preparation, ElsterSelfTest SelfTest, string Note, string OfficialValidationStatus = "NICHT AUSGEFÜHRT", bool Transmitted = false);
