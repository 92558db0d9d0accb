/*
 * The namespace of the repository service's shared types. Nothing in it is called yet; the class
 * only makes the namespace exist for the files that import it.
 */
namespace ZenriLio.RepositoryService
{
    static class NamespaceMarker
    {
    }
}
