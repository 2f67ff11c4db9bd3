/*
 * Checks that SxPropertyInspector splits a comma-separated edit to a string-list property into
 * items and reports it through OnUpdate, while a read-only property renders as text and stays
 * unchanged.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;
using static BrinoRex.Blazor.Components.SxPropertyInspector;

namespace BrinoRex.Blazor.Tests.GridData;

public class PropertyInspectorTests : GridDataTestContext
{
    [Fact]
    public void Inspector_splits_a_list_edit_and_keeps_a_read_only_property_unchanged()
    {
        var updates = new List<PropertyUpdateArgs>();
        var tags = new PropertyItem { Id = "tags", Label = "Tags", Type = PropertyType.StringList, Value = new List<string> { "x" } };
        var name = new PropertyItem { Id = "name", Label = "Name", Type = PropertyType.Text, Value = "Kettle", IsReadOnly = true };
        var cut = Render<SxPropertyInspector>(p => p
            .Add(x => x.Groups, [new PropertyResultGroup { Title = "General", Properties = [tags, name] }])
            .Add(x => x.OnUpdate, a => updates.Add(a)));

        // The read-only name renders as text rather than an input, so the only input is the tags
        // list. "a, b,,c" is split on commas, trimmed, and the empty entry dropped.
        cut.Find(".sx-inspector-control input").Change("a, b,,c");

        var update = Assert.Single(updates);
        Assert.Equal("tags", update.Id);
        Assert.Equal(new[] { "a", "b", "c" }, (List<string>)update.Value!);
        // No update was raised for the read-only property, and its value is untouched.
        Assert.Equal("Kettle", name.Value);
        Assert.Equal("Kettle", cut.Find(".sx-inspector-readonly").TextContent.Trim());
    }
}
