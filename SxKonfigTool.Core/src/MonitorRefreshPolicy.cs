/*
 * Maps a protocol id to the monitor polling interval; ids match exactly and case-sensitively, and
 * any unknown id gets 500 ms.
 */
namespace SxKonfigTool.Core;

public static class MonitorRefreshPolicy
{
    public static TimeSpan GetInterval(string protocolId)
    {
        return protocolId switch
        {
            "rmx" or "zs2" or "fcc" => TimeSpan.FromMilliseconds(100),
            "muet" => TimeSpan.FromMilliseconds(250),
            _ => TimeSpan.FromMilliseconds(500)
        };
    }
}
