/*
 * Checks Safe's reflection calls: private members are found on base types, left-out arguments take
 * their declared defaults, and a missing member gives the fallback, with one warning however often
 * it is asked for.
 */
using ShieldBash;
using Xunit;

namespace Tests;

public class SafeTests
{
    class Base
    {
        private bool Ready(int level = 3) { return level == 3; }
        public int Add(int a, int b = 10) { return a + b; }
    }

    class Derived : Base
    {
    }

    class Lonely
    {
    }

    [Fact]
    public void FindsBaseTypeMembersFillsDefaultsAndFallsBackWithOneWarning()
    {
        using var scene = new Scene();

        Assert.True(Safe.Bool(new Derived(), "Ready", false));
        // 2 plus the default 10 gives 12.
        Assert.Equal(12, Safe.Get(new Derived(), "Add", 0, 2));
        Assert.True(Safe.Bool(new Lonely(), "Missing", true));
        Assert.Equal(7, Safe.Get(new Lonely(), "Missing", 7));
        Assert.True(Safe.Bool(new Lonely(), "Missing", true));
        Assert.Single(scene.Log.Split('\n'), l => l.Contains("Not found in game: Tests.SafeTests+Lonely.Missing/0"));
    }
}
