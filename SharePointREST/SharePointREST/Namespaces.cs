// Namespaces the app imports; each needs one type to exist.
namespace SharePointREST.Item
{
    internal static class Marker { }
}

namespace SharePointREST.Lists
{
    internal static class Marker { }
}

namespace SharePointREST.Store.Lists
{
    internal static class Marker { }
}

namespace SharePointREST.Attributes
{
    internal static class Marker { }
}

namespace SharePointOffline
{
    internal static class Marker { }
}
