/*
 * Keeps the remote server port as JSON in the user's local application data folder. Load returns
 * the default port when the file is missing, unreadable or holds an invalid port; Save creates the
 * folder and overwrites the file.
 */
using System.IO;
using System.Text.Json;
using SxKonfigTool.Core.Remote;

namespace SxKonfigTool.App.Remote;

public sealed record RemoteServerPreferences(int Port)
{
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SX-Konfig-Tool", "remote-server.json");

    public static RemoteServerPreferences Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // Default options are case-sensitive, which matches the "Port" name that Save
                // writes.
                var restored = JsonSerializer.Deserialize<RemoteServerPreferences>(File.ReadAllText(SettingsPath));
                if (restored is not null && RemoteProtocol.IsValidServerPort(restored.Port))
                {
                    return restored;
                }
            }
        }
        catch
        {
            // A damaged local preference must not block hardware maintenance.
        }

        return new RemoteServerPreferences(RemoteProtocol.DefaultServerPort);
    }

    public void Save()
    {
        // The settings folder may not exist yet on first save; any write error reaches the caller,
        // unlike in Load.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
