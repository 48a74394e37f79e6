/*
 * Exposes three POST endpoints under the sms prefix that save, list and delete SMS provider
 * records. Each one hands its request body to a single SMSDAO, which the constructor builds with
 * the inherited logger. Any exception becomes a 500 response carrying the exception message;
 * otherwise the DAO result is returned with 200.
 */
using KSDAO;
using MitaVel;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace DataWebApi.Controllers.Admin.Services
{
	[RoutePrefix("sms")]
	public class SMSController : BaseController
	{
		/// <summary>
		/// The list and delete actions read this backing field while the save action goes through
		/// the public setter's property, so replacing ProviderDAO after construction affects all
		/// three.
		/// </summary>
		private SMSDAO providerDAO;
		public SMSDAO ProviderDAO {
			get{ return providerDAO;}
			set{ providerDAO = value;}
		}

		public SMSController()
		{
			className = "SMSController";
			ProviderDAO = new SMSDAO(logger);
		}

		[Route("saveSMSProvider"), HttpPost]
		public IHttpActionResult SaveProvider(SMSProvider provider)
		{
			string methodName = "SaveProvider";
			// The -1 is never returned, because a failing DAO call leads to the catch, which
			// always rethrows.
			int response = -1;
			try
			{
				logger.EntryMessage(className, methodName);
				response = ProviderDAO.CreateUpdateSMSProvider(provider);
			}
			catch (Exception ex)
			{
				logger.Error(className, methodName, ex);
				throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message.ToString())) });
			}
			finally
			{
				logger.ExitMessage(className, methodName);
			}
			return Ok(response);
		}

		[Route("getListSMSProviders"), HttpPost]
		public IHttpActionResult GetListSMSProviders(KSUser user)
		{
			string methodName = "GetListSMSProviders";
			List<SMSProvider> response = null;
			try
			{
				logger.EntryMessage(className, methodName);
				response = providerDAO.GetSMSAccountsForKSUser(user, user);
			}
			catch (Exception ex)
			{
				logger.Error(className, methodName, ex);
				throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
			}
			finally
			{
				logger.ExitMessage(className, methodName);
			}
			return Ok(response);
		}

		[Route("deleteSMSProvider"), HttpPost]
		public IHttpActionResult DeleteSMSProvider(SMSProvider provider)
		{
			string methodName = "DeleteSMSProvider";
			logger.EntryMessage(className, methodName);

			int resp = -1;
			try
			{
				// A null provider throws here inside the try, so it also ends as a 500 with the
				// exception message.
				resp = providerDAO.DeleteSMSProvider(provider.ID);
			}
			catch (Exception ex)
			{
				logger.Error(className, methodName, ex.ToString());
				throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) } );
			}
			finally
			{
				logger.ExitMessage(className, methodName);
			}

			return Ok(resp);
		}

	}
}
