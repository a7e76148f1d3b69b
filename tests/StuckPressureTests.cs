// Test of the stuck-pressure check. It needs more than two minutes of machine time, so it stands in
// a class of its own, which xunit runs beside the others.
using System.Threading;
using SWModules;
using Xunit;

public class StuckPressureTests
{
    [Fact]
    public void PressureIsStuckOnceAfterTwentyRepeatsOverTwoMinutes()
    {
        // NaN readings count as equal; 21 repeats within two minutes are not yet stuck.
        for (int i = 0; i < 22; i++) Assert.False(ErrorHandler.isPressureStuck(double.NaN));
        Thread.Sleep(121000);
        Assert.True(ErrorHandler.isPressureStuck(double.NaN));
        // Re-armed: this reading is the new reference.
        Assert.False(ErrorHandler.isPressureStuck(double.NaN));
    }
}
