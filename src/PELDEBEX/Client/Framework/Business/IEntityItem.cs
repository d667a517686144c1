using System;

namespace PELDEBEX.Client.Framework.Business;

/// <summary>
///     A record the list shows; the program implements it (and IOwnerBase).
/// </summary>
public interface IEntityItem
{
    EntityType EntityType { get; }

    bool IfDisabled { get; }

    string Name { get; }

    Guid Id { get; }

    PELDEBEX.ServerCluster.Object.Entity Entity { get; }

    IEntityItem Clone();
}
