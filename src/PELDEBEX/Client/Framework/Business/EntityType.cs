/*
 * Record types, relation kinds and item kinds; EntityType's order sets each type's icon index.
 */
namespace PELDEBEX.Client.Framework.Business;

public enum EntityType
{
    System,
    Company,
    Contact,
    SalesProject
}

public enum EntityRelationType
{
    System
}

public enum ItemType
{
    None
}
