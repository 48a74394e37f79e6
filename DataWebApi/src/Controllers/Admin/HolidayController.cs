/*
 * Serves holiday records under the holiday prefix, passing each request directly to HolidayDAO to
 * read, create, update or delete. The actions do no validation of their own. Each one logs entry
 * and exit, returns the DAO result with status 200, and turns any exception into a 500 whose body
 * is built from the exception message.
 */
using DataWebApi.KSAPIFilters;
using KSDAO;
using MitaVel;
using KSLogger;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace DataWebApi.Controllers.Admin
{
	[RoutePrefix("holiday")]
	[KSAPIFilters.KSAuthorization]
	public class HolidayController : ApiController
    {
		/// <summary>
		/// Passed to HolidayDAO in the constructor, so the controller and its DAO write to the same
		/// "KSPortalLogger" log.
		/// </summary>
		KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
		private HolidayDAO holidayDAO;
		private string className;

		public HolidayController()
		{
			holidayDAO = new HolidayDAO(logger);
			className = this.GetType().Name;
		}

		[Route("getHolidaysData")]
		[HttpGet]
		public IHttpActionResult GetHolidaysData(HttpRequestMessage request)
		{
			string methodName = "GetHolidaysData";
			logger.EntryMessage(className, methodName);
			var result = new List<Holiday>();
			try
			{
				// The DAO's list replaces the empty list created above and is returned unchanged.
				result = holidayDAO.GetHolidaysData();
				return Ok(result);
			}
			catch (Exception exception)
			{
				logger.Error(className, methodName, exception.ToString());
				throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
				{
					Content =
					new StringContent(string.Format(exception.Message, Array.Empty<object>()))
				});
			}
			finally
			{
				logger.ExitMessage(className, methodName);
			}
		}

		[Route("saveHolidayData")]
		[HttpPost]
		public IHttpActionResult SaveHolidayData([FromBody] Holiday holiday)
		{
			string methodName = "SaveHolidayData";

			var result = -1;
			try
			{
				logger.EntryMessage(className, methodName);
				// The holiday bound from the JSON body goes to CreateHolidayData without checks; a
				// request with no body binds as null.
				result = holidayDAO.CreateHolidayData(holiday);
				return Ok(result);
			}
			catch (Exception e)
			{
				logger.Error(className, methodName, e);
				throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
				{
					Content =
					new StringContent(string.Format(e.Message, Array.Empty<object>()))
				});
			}
			finally
			{
				logger.ExitMessage(className, methodName);
			}
		}

        [Route("deleteHolidayData")]
        [HttpPost]
        public IHttpActionResult DeleteHolidayData([FromBody] int holidayId)
        {
            string methodName = "DeleteHolidayData";
            logger.EntryMessage(className, methodName);
            var result = -1;
            try
            {                
                // The integer from DeleteHolidayData is returned unchanged; the -1 above is never
                // sent, because a failure throws instead.
                result = holidayDAO.DeleteHolidayData(holidayId);
                return Ok(result);
            }
            catch (Exception exception)
            {
                logger.Error(className, methodName, exception.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content =
                    new StringContent(string.Format(exception.Message, Array.Empty<object>()))
                });
            }
            finally
            {
                logger.ExitMessage(className, methodName);
            }
        }

		[Route("updateHolidayData")]
		[HttpPost]
		public IHttpActionResult UpdateHolidayData([FromBody] Holiday holiday)
		{
			string methodName = "UpdateHolidayData";
			logger.EntryMessage(className, methodName);
			var result = -1;
			try
			{
				// Follows the same contract as save: the bound holiday goes to UpdateHolidayData
				// and its integer result is returned to the caller.
				result = holidayDAO.UpdateHolidayData(holiday);
				return Ok(result);
			}
			catch (Exception exception)
			{
				logger.Error(className, methodName, exception.ToString());
				throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
				{
					Content =
					new StringContent(string.Format(exception.Message, Array.Empty<object>()))
				});
			}
			finally
			{
				logger.ExitMessage(className, methodName);
			}
		}
	}
}
