using PELDEBEX.Client.Framework.Business;
using Xunit;

namespace PELDEBEX.Tests;

public class LoadTests
{
    [Fact]
    public void LoadListsRecordsInComparerOrder()
    {
        using var host = new Host(new Record("Cedar"), new Record("apple"), new Record("Birch"));

        host.Panel.LoadItems(null, EntityRelationType.System);

        Assert.Equal(new[] { "apple", "Birch", "Cedar" }, host.Rows());
    }
}
