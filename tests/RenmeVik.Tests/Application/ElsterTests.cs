using RenmeVik.Application.Elster;

namespace RenmeVik.Tests.Application;

public class ElsterTests
{
    [Fact]
    public void SelfTestScenariosOfTheReturnAndItsHandoverPass()
    {
        // The built-in self test runs month, quarter, amendment, negative, input-tax surplus and rounding cases through the UStVA calculation and handover.
        var run = ElsterSyntheticTests.Run();
        Assert.Equal(6, run.Cases.Count);
        Assert.All(run.Cases, x => Assert.True(x.Passed, $"{x.Name}: erwartet {x.Expected}, erhalten {x.Actual}"));
    }
}
