/*
 * Base class for API controllers: every subclass inherits the authorization filter and gets its
 * own logger instance from the factory.
 */
using KSLogger;
using System.Net.Http.Headers;
using System.Web.Http;
using DataWebApi.KSAPIFilters;

namespace DataWebApi.Controllers
{
    [KSAuthorization]
    public class BaseController : ApiController
    {
        internal string className;
        internal KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
    }
}
