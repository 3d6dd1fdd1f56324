// Stand-in for the maker's ACL framework, written from its callers.
namespace ACL.API
{
    public static class Headers
    {
        public const string XApiKey = "X-Api-Key";
    }
}
