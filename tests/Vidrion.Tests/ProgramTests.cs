/*
 * Checks that Main returns 2 for an unknown flag, a zero frame rate, a numeric audio mode or an
 * option with no value.
 */
namespace Vidrion.Tests;

public class ProgramTests
{
    [Theory]
    [InlineData("--bogus")]
    [InlineData("--fps", "0")]
    [InlineData("--audio", "1")]
    [InlineData("--client", "--quality")]
    public async Task Main_RefusesABadCommandLineWithCode2(params string[] args)
    {
        Assert.Equal(2, await Program.Main(args));
    }
}
