/*
 * Exposes the Guid of the user who owns an object.
 */
using System;

namespace PELDEBEX.ServerCluster.Object;

public interface IOwnerBase
{
    Guid OwnerId { get; }
}
