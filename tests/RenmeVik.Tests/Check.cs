using RenmeVik.Domain;

namespace RenmeVik.Tests;

internal static class Check
{
    /// <summary>The rule rejects the action with the message meant for the user.</summary>
    public static DomainValidationException Fails(Action action) => Assert.Throws<DomainValidationException>(action);
}
