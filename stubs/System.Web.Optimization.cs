// Stand-in for Microsoft's System.Web.Optimization (Microsoft.AspNet.Web.Optimization, not served here):
// the bundle table that BundleConfig registers into; this service declares no bundles.
using System.Collections.Generic;

namespace System.Web.Optimization
{
    public class BundleCollection : List<object>
    {
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
    }
}
