using SxKonfigTool.App;

namespace SxKonfigTool.Tests;

public class SxAddressEditBufferTests
{
    [Fact]
    public void BusValueKeepsUserEditsAndFollowsOnUneditedBits()
    {
        var buffer = new SxAddressEditBuffer();
        buffer.ApplyBusValue(0b0000_0001);
        buffer.ApplyUserValue(0b1000_0001);
        Assert.Equal(new Dictionary<byte, bool> { [7] = true }, buffer.GetChangedBits());

        // Bit 1 changes on the bus, bit 7 keeps the user's edit.
        buffer.ApplyBusValue(0b0000_0011);
        Assert.Equal(0b1000_0011, buffer.Value);
        Assert.Equal(0b1000_0000, buffer.ChangedMask);

        // Once the bus has the edited bit itself, the edit is done.
        buffer.ApplyBusValue(0b1000_0011);
        Assert.False(buffer.HasChanges);
    }

    [Fact]
    public void TogglingABitBackClearsItsChange()
    {
        var buffer = new SxAddressEditBuffer();
        buffer.ApplyBusValue(0x0F);
        buffer.ApplyUserValue(0x0E);
        buffer.ApplyUserValue(0x0F);
        Assert.False(buffer.HasChanges);
        Assert.Empty(buffer.GetChangedBits());
    }

    [Fact]
    public void MarkBitWrittenMakesTheWrittenValueTheBaseline()
    {
        var buffer = new SxAddressEditBuffer();
        buffer.ApplyBusValue(0x00);
        buffer.ApplyUserValue(0x05);
        buffer.MarkBitWritten(0);
        Assert.Equal(new Dictionary<byte, bool> { [2] = true }, buffer.GetChangedBits());

        // Bit 0 was written: toggling it back off is a change again.
        buffer.ApplyUserValue(0x04);
        Assert.Equal(new Dictionary<byte, bool> { [0] = false, [2] = true }, buffer.GetChangedBits());
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.MarkBitWritten(8));
    }
}
