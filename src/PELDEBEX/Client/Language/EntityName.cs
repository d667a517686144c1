/*
 * Lower-case display words for the company, contact and project record kinds.
 */
namespace PELDEBEX.Client.Language;

public static class EntityName
{
    public static string Company => "company";

    public static string Contact => "contact";

    public static string Project => "project";
}
