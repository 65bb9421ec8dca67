// Stand-in for the product's hidden string table: it decodes nothing and returns only a marker
// that names the requested entry (never empty, since callers pass it to String.Replace).
namespace StringResources
{
    public static class StringTable
    {
        public static string LlGgfKfUEV(int n) => "[string " + n + "]";
    }
}
