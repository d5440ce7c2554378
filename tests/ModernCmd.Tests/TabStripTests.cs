/*
 * Checks which page TerminalWorkspaceTabs selects as pages are removed, and how many selection
 * changes it reports.
 */
namespace ModernCmd.Tests;

public class TabStripTests
{
    [Fact]
    public void Removing_tabs_keeps_a_sensible_selection()
    {
        using var tabs = new TerminalWorkspaceTabs { Size = new System.Drawing.Size(900, 400) };
        var pages = Enumerable.Range(0, 4).Select(i => new Panel { Text = "Tab " + i }).ToList();
        pages.ForEach(tabs.TabPages.Add);
        int changes = 0;
        tabs.SelectedIndexChanged += (_, _) => changes++;

        tabs.SelectedIndex = 3;
        // Removing the selected last page selects its left neighbour.
        tabs.TabPages.Remove(pages[3]);
        Assert.Same(pages[2], tabs.SelectedTab);

        tabs.TabPages.Remove(pages[0]);
        Assert.Same(pages[2], tabs.SelectedTab);
        Assert.Equal(1, tabs.SelectedIndex);
        Assert.Equal(2, changes);

        // Pages 1 and 2 remain, so index 0 selects page 1; removing it selects page 2, which moves
        // into its place and is shown.
        tabs.SelectedIndex = 0;
        tabs.TabPages.Remove(pages[1]);
        Assert.Same(pages[2], tabs.SelectedTab);
        Assert.True(pages[2].Visible);

        // Removing the only page left leaves no selection.
        tabs.TabPages.Remove(pages[2]);
        Assert.Equal(-1, tabs.SelectedIndex);
        Assert.Null(tabs.SelectedTab);
    }
}
