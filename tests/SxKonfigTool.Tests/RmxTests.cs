using SxKonfigTool.Core;
using SxKonfigTool.Core.Protocols;

namespace SxKonfigTool.Tests;

public class RmxTests
{
    [Fact]
    public void TrackPowerIsSwitchedWithTheModeOpcode()
    {
        Assert.Equal(new byte[] { 0x7D, 0x06, 0x03, 0x00, 0x80, 0xF8 }, RmxProtocol.SetTrackPower(true).Bytes.ToArray());
        Assert.Equal(new byte[] { 0x7D, 0x06, 0x03, 0x00, 0x40, 0x38 }, RmxProtocol.SetTrackPower(false).Bytes.ToArray());
    }
}
