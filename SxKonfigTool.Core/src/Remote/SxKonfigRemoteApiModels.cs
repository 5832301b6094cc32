namespace SxKonfigTool.Core.Remote;

/// <summary>Anfrage an die entfernte SxKonfig-Schnittstelle.</summary>
public sealed record RemoteCommandRequest(
    string Command,
    string? InterfaceId = null,
    string? Port = null,
    int? BaudRate = null,
    byte? Bus = null,
    string? DecoderId = null,
    int? Address = null,
    int? Value = null,
    IReadOnlyDictionary<byte, byte>? Values = null,
    int? Bit = null,
    bool? BitValue = null,
    string? ColorScheme = null,
    string? Language = null,
    string? ParameterXml = null);

/// <summary>Dateiname und Inhalt einer Parameterdatei.</summary>
public sealed record RemoteParameterFile(string FileName, string Xml);

/// <summary>Ergebnis eines ausgeführten Remote-Befehls.</summary>
public sealed record RemoteCommandResult(bool Success, string Message, object? Data = null);

/// <summary>Antwort auf eine Discovery-Anfrage.</summary>
public sealed record RemoteDiscoveryResponse(string Service, int ApiVersion, string ProductVersion, string HostName, int Port);
