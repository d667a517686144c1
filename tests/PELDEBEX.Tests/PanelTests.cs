/*
 * Checks that IfVisible follows the host. ChildPanelRelations asks the panel again while it gets
 * null and keeps the first dictionary it is given.
 */
using System.Collections.Generic;
using PELDEBEX.Client.Framework.Business;
using Xunit;

namespace PELDEBEX.Tests;

public class PanelTests
{
    [Fact]
    public void VisibilityComesFromTheHostAndChildRelationsAreKeptOnceGiven()
    {
        using var host = new Host();
        host.PanelVisible = false;
        Assert.False(host.Panel.IfVisible);
        host.PanelVisible = true;
        Assert.True(host.Panel.IfVisible);

        Assert.Null(host.Panel.ChildPanelRelations);
        var relations = new Dictionary<EntityType, IList<EntityRelationType>>();
        host.Panel.ChildRelations = () => relations;
        Assert.Same(relations, host.Panel.ChildPanelRelations);
        host.Panel.ChildRelations = () => new Dictionary<EntityType, IList<EntityRelationType>>();
        Assert.Same(relations, host.Panel.ChildPanelRelations);
        // One call returned null and one returned relations; the third read reused the kept
        // dictionary.
        Assert.Equal(2, host.Panel.ChildRelationCalls);
    }
}
