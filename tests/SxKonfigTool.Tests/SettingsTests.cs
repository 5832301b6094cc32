/*
 * Tests that ApplicationSettingsStore round-trips settings through an XML file in a temporary
 * directory, fills in defaults for missing elements and rejects a wrong root element. It also
 * checks that AppearanceCatalog falls back to "standard" for unknown ids. xUnit builds a new
 * instance for each test, so each test gets its own directory, which Dispose deletes.
 */
using SxKonfigTool.Core;

namespace SxKonfigTool.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("sxkonfig-settings-").FullName;
    private string SettingsPath => Path.Combine(_directory, "settings.xml");

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void SettingsAreSavedAndRestored()
    {
        var store = new ApplicationSettingsStore(SettingsPath);
        // The settings file does not exist yet, so Load returns null.
        Assert.Null(store.Load());

        var settings = new ApplicationSettings("staerz-zs2", "/dev/pts/7", 19200, "en", "dr");
        store.Save(settings);
        Assert.Equal(settings, store.Load());
        // Save must leave no ".tmp" file next to the settings file.
        Assert.False(File.Exists(SettingsPath + ".tmp"));
    }

    [Fact]
    public void MissingElementsFallBackAndAWrongRootIsRefused()
    {
        File.WriteAllText(SettingsPath, "<settings><port>COM3</port></settings>");
        // Only the port is given, so the other fields load as "", 0, "de" and "standard".
        Assert.Equal(new ApplicationSettings("", "COM3", 0, "de", "standard"), new ApplicationSettingsStore(SettingsPath).Load());

        File.WriteAllText(SettingsPath, "<config />");
        Assert.Throws<InvalidDataException>(() => new ApplicationSettingsStore(SettingsPath).Load());
    }

    [Fact]
    public void UnknownColourSchemeFallsBackToStandard()
    {
        Assert.Equal("standard", AppearanceCatalog.Get("unknown").Id);
        // The catalog must list the schemes in exactly this order.
        Assert.Equal(["standard", "db-ag", "dr", "db", "drg"], AppearanceCatalog.All.Select(scheme => scheme.Id));
    }
}
