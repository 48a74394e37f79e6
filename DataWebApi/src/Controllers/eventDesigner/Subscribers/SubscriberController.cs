/*
 * Exposes subscriber-tree operations over HTTP POST: reading the tree and its parents, listing the
 * computers or users of a group, loading, saving and deleting user, computer, group and folder
 * entries, listing event subscriptions, reading query output columns, and reading, saving and
 * deleting subscriber mappings. Each action follows one pattern: log entry, pass the bound request
 * body to one call, log exit in a finally block, and return the result. Most calls go to a
 * SubscriberDAO; saving a mapping goes to a SubscriberMapSync instead. Any exception is logged and
 * turned into a 500 response whose body is the exception message. The DAO and the sync helper both
 * receive the controller's logger.
 */
using KSDAO;
using MitaVel;
using KSLogger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using KSContracts;
using DataWebApi.KSAPIFilters;
using EventDefinition = MitaVel.EventDefinition;
using KSClientDAO;

namespace DataWebApi.Controllers.EventDesigner.Subscribers
{
    /// <summary>
    /// Every action is POST-only and routed as subscribers/&lt;route&gt;. The class-level
    /// KSAuthorization attribute applies to all of them.
    /// </summary>
    [RoutePrefix("subscribers")]
    [KSAuthorization]  
    public class SubscriberController : ApiController
    {
        /// <summary>
        /// Built once per controller instance in the constructor, and every action except the
        /// mapping save goes through it.
        /// </summary>
        SubscriberDAO dao;
        /// <summary>
        /// Used as the class label in every log entry.
        /// </summary>
        string _className = string.Empty;
        KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");

        public SubscriberController()
        {
            // GetType().Name returns the runtime type's name, so a derived controller would log
            // under its own name rather than SubscriberController.
            this._className = this.GetType().Name;
            // Field initializers run before the constructor body, so logger is already set when it
            // is handed to SubscriberDAO. The DAO and the controller write to the same named
            // logger.
            this.dao = new SubscriberDAO(logger);
        }

        [Route("getSubscribersTree")]
        [HttpPost]
        public SubscriberBase GetSubscribersTree(KSUser user)
        {
            // Method label for the log entries. It matches the C# method name, not the route.
            string meth = "GetSubscribersTree";
            // Stays null only if the DAO call throws, and in that case the method throws rather
            // than returning it.
            SubscriberBase output = null;
            try
            {
                this.logger.EntryMessage(this._className, meth);

                output = dao.GetSubscribersTree(user);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                // Throwing HttpResponseException makes Web API send exactly this 500 response,
                // with the raw exception message as its body, instead of its default error
                // payload. The finally block below still runs, so the exit is logged on failure
                // too.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            // Returned as a plain SubscriberBase rather than through Ok(), so Web API serializes
            // it with status 200. A null result from the DAO is also sent with 200.
            return output;
        }

        [Route("getSubscribersTreeParents")]
        [HttpPost]
        public SubscriberBase GetSubscribersTreeParents(KSUser user)
        {   
            string meth = "GetSubscribersTreeParents";
            SubscriberBase output = null;
            try
            {
                this.logger.EntryMessage(this._className, meth);
                // The same posted user is passed as both arguments of
                // GetSubscribersTreeWithoutChildren.
                output = dao.GetSubscribersTreeWithoutChildren(user, user);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return output;


        }

        [Route("getEventComputerSubs")]
        [HttpPost]
        public List<SubscriberComputer> GetEventComputerSubs(EventDefinition ev)
        {
            string meth = "GetEventComputerSubs";
            List<SubscriberComputer> output = null;
            try
            {
                this.logger.EntryMessage(this._className, meth);
                // The bound event definition is passed on unchanged, with no null check here.
                output = dao.GetEventComputerSubscribers(ev);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return output;
        }
        
        [Route("getComputersList")]
        [HttpPost]
        public IHttpActionResult GetComputersListOfGroup(SubscriberComputer computerGroup)
        {
            string meth = "GetComputersListOfGroup";
            List<SubscriberComputer> output = null;
            try
            {
                this.logger.EntryMessage(this._className, meth);
                // The posted group object is the only input, and the DAO decides which computers
                // belong to it.
                output = dao.GetComputersOfGroup(computerGroup);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            // Ok() wraps the list in a 200 response. Any DAO failure throws in the catch block
            // before this line is reached.
            return Ok(output);
        }

        [Route("getUsersList")]
        [HttpPost]
        public IHttpActionResult GetUsersListOfGroup(SubscriberUser userGroup)
        {
            string meth = "GetUsersListOfGroup";
            List<SubscriberUser> output = null;
            try
            {
                this.logger.EntryMessage(this._className, meth);
                // Same shape as getComputersList, but for users of a user group.
                output = dao.GetUsersOfGroup(userGroup);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(output);
        }

        [Route("deleteSubscriber")]
        [HttpPost]
        public IHttpActionResult DeleteSubcriber(SubscriberBase subscriber)
        {
            string meth = "DeleteSubscriber";
            // -1 is only a starting value. A failing DAO call ends in a thrown 500, so any value
            // that is returned comes from DeleteSubscriber.
            int output = -1;
            try
            {
                this.logger.EntryMessage(this._className, meth);
                output = dao.DeleteSubscriber(subscriber);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(output);
        }

        [Route("hasAnyChildren")]
        [HttpPost]
        public IHttpActionResult SelectedItemHasChildren(SubscriberBase subscriber)
        {
            string meth = "SelectedItemHasChildren";
            bool output = false;
            try
            {
                this.logger.EntryMessage(this._className, meth);
                // The DAO's boolean becomes the response body, and false is sent only when the DAO
                // returns it.
                output = dao.SelectedItemHasChildren(subscriber);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(output);
        }

        [Route("getComputerDef")]
        [HttpPost]
        public IHttpActionResult GetComputerDef(SubscriberComputer computer)
        {
            string meth = "GetComputerDef";
            try
            {
                this.logger.EntryMessage(this._className, meth);
                // The parameter is replaced by the DAO's result, so the object returned is the
                // DAO's definition, not the posted one.
                computer = dao.GetCompleteComputerDefinition(computer);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(computer);
        }

        [Route("getEventsForSubscriber")]
        [HttpPost]
        public IHttpActionResult GetEventsForSubscriber(SubscriberBase subscriber)
        {
            string meth = "GetEventsForSubscriber";
            List<EventSubscription> sus = null;
            try
            {
                this.logger.EntryMessage(this._className, meth);
                // The returned list holds the event subscriptions the DAO finds for the posted
                // subscriber.
                sus = dao.GetEventSubscriptions(subscriber);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(sus);
        }

        [Route("getUserDef")]
        [HttpPost]
        public IHttpActionResult GetUserDef(SubscriberUser user)
        {
            string meth = "GetUserDef";
            try
            {
                this.logger.EntryMessage(this._className, meth);
                // Same replace-and-return pattern as GetComputerDef, applied to a user.
                user = dao.GetCompleteUserDefinition(user);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(user);
        }

        [Route("saveGroupOrFolderSubs")] // save group/folder (subscribers)
        [HttpPost]
        public IHttpActionResult SaveGroupOrFolderSubs(SubscriberBase subscriber)
        {
            string meth = "SaveGroupOrFolderSubs";
            int output = -1;

            try
            {
                this.logger.EntryMessage(this._className, meth);
                // The second argument is fixed at 0. The posted subscriber supplies nothing for
                // it.
                int prnt = 0;
                output = dao.SaveGroupOrFolderInSubsTree(subscriber, prnt);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(output);
        }

        [Route("saveUserDefinition")]
        [HttpPost]
        public IHttpActionResult SaveUserDefinition(SubscriberUser user)
        {
            string meth = "SaveUserDefinition";
            int output = -1;

            try
            {
                this.logger.EntryMessage(this._className, meth);
                // The DAO's integer result is sent back unchanged with 200.
                output = dao.SaveUserDefinition(user);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(output);
        }

        [Route("saveComputerDefinition")]
        [HttpPost]
        public IHttpActionResult SaveComputerDefinition(SubscriberComputer computer)
        {
            string meth = "SaveComputerDefinition";
            int output = -1;

            try
            {
                this.logger.EntryMessage(this._className, meth);
                // Same as SaveUserDefinition, applied to a computer.
                output = dao.SaveComputerDefinition(computer);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(output);
        }
        
        #region "Query"

        [Route("getQueryOutputColumns")]
        [HttpPost]
        public IHttpActionResult GetQueryOutputColumns([FromBody] Query q)
        {
            string meth = "GetQueryOutputColumns";
            List<MitaVel.KSEntity> table = null;
            // From here on, entry logging sits before the try block. The finally block still logs
            // the exit for any failure inside the try.
            logger.EntryMessage(this._className, meth);
            try
            {
                // A missing or unbindable body leaves table null, so the client gets a 200 with a
                // null body rather than an error.
                if (q != null)
                {   
                    table = this.dao.GetOutputColumnsOfQuery(q);
                }
            }
            catch (Exception ex)
            {   
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(table);
        }

        #endregion

        #region "Subscriber Mapping"

        [Route("getSubscriberMapping")]
        [HttpPost]
        public IHttpActionResult GetSubscriberMapping(SubscriberUser userGroup)
        {
            string meth = "GetSubscriberMapping";
            logger.EntryMessage(this._className, meth);
            try
            {
                if (userGroup != null)
                {   
                    // The mapping is stored on the received object, but only that mapping is
                    // returned. The rest of userGroup is not sent back.
                    userGroup.SubscriberMapping = this.dao.GetSubscriberMapping(userGroup);
                }
            }
            catch (Exception ex)
            {   
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            // For a null body this is Ok(null), which is also a 200 response.
            return Ok(userGroup != null ? userGroup.SubscriberMapping : null);
        }

        [Route("saveSubscriberMapping")]
        [HttpPost]
        public IHttpActionResult SaveSubscriberMapping(JObject receivedObject)
        {
            string meth = "SaveSubscriberMapping";
            int output = -1;
            logger.EntryMessage(this._className, meth);
            try
            {
                // Without a body nothing is saved, and -1 is returned with status 200.
                if (receivedObject != null)
                {   
                    // The body is taken as a raw JObject because it carries two objects, under the
                    // property names mapping and userGroup. Dynamic access resolves those names at
                    // run time, so a body lacking either property fails in the ToObject call and
                    // the catch turns that into a 500.
                    dynamic dynamicObj = receivedObject;
                    SubscriberMapping smp = dynamicObj.mapping.ToObject<SubscriberMapping>();
                    SubscriberUser userGrp = dynamicObj.userGroup.ToObject<SubscriberUser>();
                    // A new SubscriberMapSync, sharing the controller's logger, is built for each
                    // save. This action does not use the controller's SubscriberDAO.
                    SubscriberMapSync syncMap = new  SubscriberMapSync(this.logger);
                    output = syncMap.SubscriberMappingSync(smp,userGrp); 
                }
            }
            catch (Exception ex)
            {   
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(output);
        }

        [Route("deleteSubsLinkAndUsers")]
        [HttpPost]
        public IHttpActionResult DeleteSubsLinkAndUsers(SubscriberUser userGroup)
        {
            string meth = "DeleteSubsLinkAndUsers";
            int output = -1;
            logger.EntryMessage(this._className, meth);
            try
            {
                // There is no null check here. Whatever model binding produced, null included,
                // goes straight to the DAO.
                output = this.dao.DeleteSubsLinkAndUsers(userGroup);
            }
            catch (Exception ex)
            {   
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(output);
        }

        [Route("deleteOnlySubsLink")]
        [HttpPost]
        public IHttpActionResult DeleteOnlySubsLink(SubscriberUser userGroup)
        {
            string meth = "DeleteOnlySubsLink";
            int output = -1;
            logger.EntryMessage(this._className, meth);
            try
            {
                // Differs from deleteSubsLinkAndUsers only in which DAO method is called. The
                // logging and error wrapping are the same.
                output = this.dao.DeleteOnlySubscriberLink(userGroup);
            }
            catch (Exception ex)
            {   
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return Ok(output);
        }

        #endregion
       

        [Route("getEventUserSubs")]
        [HttpPost]
        public List<SubscriberUser> GetEventUserSubs(EventDefinition ev)
        {
            string meth = "GetEventUserSubs";
            List<SubscriberUser> output = null;
            try
            {
                this.logger.EntryMessage(this._className, meth);
                // Like getEventComputerSubs, the list is returned directly rather than through
                // Ok(), and is serialized with 200.
                output = dao.GetEventUserSubscribers(ev);
            }
            catch (Exception ex)
            {
                logger.Error(this._className, meth, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(ex.Message) });
            }
            finally
            {
                logger.ExitMessage(this._className, meth);
            }

            return output;
        }
    }
}
