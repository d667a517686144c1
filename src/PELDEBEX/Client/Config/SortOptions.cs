/*
 * Sort and text-display option enums: sorting offers only Name, and text display has no values.
 */
namespace PELDEBEX.Client.Config;

public enum SortOptions
{
    Name
}

public enum TextDisplayOptions
{
}
