/*
 * Checks JournalSearch.Apply on three one-line entries. The date bounds include both ends, and
 * null dates leave that side open. The search text ignores case, and it finds entries by their
 * text or by a line's account.
 */
using RenmeVik.Application.Workspace;

namespace RenmeVik.Tests.Application;

public class JournalSearchTests
{
    private static JournalInfo Entry(DateOnly date, string number, string text, string account) =>
        new(Guid.NewGuid(), date, number, text, null, false, [new JournalLineInfo(account, "Bank", 10m, 0m)]);

    [Fact]
    public void FiltersByInclusiveDatesAndTextInNumberTextOrAccount()
    {
        var a = Entry(new(2026, 1, 1), "RE-1", "Miete Januar", "1200");
        var b = Entry(new(2026, 1, 31), "RE-2", "Büromaterial", "4930");
        var c = Entry(new(2026, 2, 1), "RE-3", "Miete Februar", "1200");
        Assert.Equal([a, b], JournalSearch.Apply([a, b, c], "", new(2026, 1, 1), new(2026, 1, 31)));
        Assert.Equal([a, c], JournalSearch.Apply([a, b, c], "miete", null, null));
        // The padded account number still finds only b, so the search text is trimmed before it is
        // compared.
        Assert.Equal([b], JournalSearch.Apply([a, b, c], " 4930 ", null, null));
    }
}
