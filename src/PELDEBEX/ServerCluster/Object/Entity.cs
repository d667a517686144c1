/*
 * A server object that carries only a settable Guid identity.
 */
using System;

namespace PELDEBEX.ServerCluster.Object;

public class Entity
{
    public Guid Id { get; set; }
}
