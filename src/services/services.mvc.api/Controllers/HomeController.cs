/*
 * Returns the default Index view through ASP.NET MVC.
 */
using System.Web.Mvc;

namespace services.mvc.api.Controllers
{
  public class HomeController : Controller
  {
    public ActionResult Index()
    {
      return View();
    }
  }
}
