/*
 * Checks the nesting engine's input checks. Each call changes one config value from its default,
 * or passes no items, and expects a refusal message of its own.
 */
namespace CalneDex.Tests;

public class NestingTests
{
    [Fact]
    public void NestingRefusesNoPartsAndSheetsWithoutRoom()
    {
        var engine = new SimpleRowNestingEngine();
        var items = new List<NestingItem> { new(null!, 2) };
        Assert.Equal("没有可排样的零件。", engine.Nest(new List<NestingItem>(), new NestingConfig()).Message);
        Assert.Equal("边距相对于板材尺寸过大。", engine.Nest(items, new NestingConfig { SheetHeight = 10 }).Message);
        Assert.Equal("边距和间距不能为负数。", engine.Nest(items, new NestingConfig { Spacing = -1 }).Message);
        Assert.Equal("板材尺寸必须为正数。", engine.Nest(items, new NestingConfig { SheetWidth = 0 }).Message);
    }
}
