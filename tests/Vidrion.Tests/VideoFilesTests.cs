namespace Vidrion.Tests;

public class VideoFilesTests
{
    public static TheoryData<string, string> Titles => new()
    {
        // A character invalid in file names becomes a hyphen; outer spaces and trailing dots go.
        { "  Jeu/Partie...  ", "Jeu-Partie" },
        // A long title is cut to 150 characters.
        { new string('a', 200), new string('a', 150) },
        // A cut that ends on a space is trimmed again.
        { new string('a', 149) + " " + new string('b', 50), new string('a', 149) },
    };

    [Theory]
    [MemberData(nameof(Titles))]
    public void FinalPath_NamesTheFileAfterTheCleanedTitle(string title, string name)
    {
        Assert.Equal(Path.Combine(VideoFiles.OutputFolder, name + ".mp4"), VideoFiles.FinalPath(title, DateTime.Now));
    }

    [Fact]
    public void FinalPath_FallsBackToTheDateForABlankTitle()
    {
        Assert.Equal(Path.Combine(VideoFiles.OutputFolder, "Capture du 2024-03-05 à 14h07.mp4"),
            VideoFiles.FinalPath("   ", new DateTime(2024, 3, 5, 14, 7, 30)));
    }

    [Fact]
    public void FinalPath_NumbersRatherThanOverwrites()
    {
        var name = "Vidrion test " + Guid.NewGuid().ToString("N");
        var first = Path.Combine(VideoFiles.OutputFolder, name + ".mp4");
        var second = Path.Combine(VideoFiles.OutputFolder, name + " (2).mp4");
        try
        {
            File.WriteAllBytes(first, []);
            Assert.Equal(second, VideoFiles.FinalPath(name, DateTime.Now));
            File.WriteAllBytes(second, []);
            Assert.Equal(Path.Combine(VideoFiles.OutputFolder, name + " (3).mp4"), VideoFiles.FinalPath(name, DateTime.Now));
        }
        finally
        {
            File.Delete(first);
            File.Delete(second);
        }
    }

    [Fact]
    public async Task WriteMetadataAsync_WithNothingToWrite_DoesNotOpenTheFile()
    {
        // The file does not exist, so opening it would throw.
        var missing = Path.Combine(VideoFiles.OutputFolder, "Vidrion test " + Guid.NewGuid().ToString("N") + ".mp4");
        await VideoFiles.WriteMetadataAsync(missing, " ", "", "; ;");
    }
}
