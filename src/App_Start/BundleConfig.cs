using System.Web;
using System.Web.Optimization;

namespace services.mvc.api
{
    /// <summary>
    /// RegisterBundles adds nothing, so the collection stays as passed in.
    /// </summary>
    public class BundleConfig
    {
        // Para obtener más información sobre Bundling, consulte http://go.microsoft.com/fwlink/?LinkId=254725.
        public static void RegisterBundles(BundleCollection bundles)
        {
        }
    }
}
