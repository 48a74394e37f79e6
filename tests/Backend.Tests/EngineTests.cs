/*
 * Engine helpers are exercised on an in-memory three-row orders table and on small inputs.
 * ActionFactory and one executor method are not referenced at compile time, so they are reached by
 * reflection. A helper returns either the chosen executor or the exception it threw, which lets
 * tests assert on both outcomes the same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using ALMELIX;
using KSContracts;
using KSLogger;
using MitaVel;
using MitaVel.Synergy;
using TorroTec;
using WelraBex.EntityEngine;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The event engine's rules that need no database: which trigger rows count as changed
    /// (TorroTec), filling a JSON template from a result table, which action executor runs which
    /// action, how a Synergy document is built, and which subscriber lookup a user list takes.
    /// </summary>
    public class EngineTests
    {
        private readonly IKSLogger logger = KSLoggerFactory.getInstance().getKSLogger("Action");

        /// <summary>
        /// ks_index runs 0 to 2 and matches each row's position. The change filter uses these
        /// values to identify rows.
        /// </summary>
        private static DataTable Orders()
        {
            var table = new DataTable();
            table.Columns.Add("ks_index", typeof(int));
            table.Columns.Add("ORDERNO");
            table.Columns.Add("STATUS");
            table.Columns.Add("NOTE");
            table.Rows.Add(0, "A1", "open", "x");
            table.Rows.Add(1, "B2", "shipped", "y");
            table.Rows.Add(2, "C3", "open", "z");
            return table;
        }

        [Fact]
        public void ChangeFilter_SendsUniqueAndNewValue_AndKeepsOnlyTheChangedRows()
        {
            DataTable table = Orders();

            // The table sent on has only three columns: the index, the unique column's value as
            // unique_value and the change column's value as new_value.
            DataTable sent = TriggerHelper.GetChangeditemsTempTable(table, "ORDERNO", "STATUS");
            Assert.Equal(new[] { "ks_index", "unique_value", "new_value" }, sent.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { 1, "B2", "shipped" }, sent.Rows[1].ItemArray);

            // Rows 2 and 0 changed (row 2 reported twice, once per change column); row 1 did not.
            TriggerHelper.ClearChangeitemsWithoutChanges(table, new[] { 2, 0, 2 });
            // Only row index 1 is removed, and duplicate indexes are harmless. The values are
            // sorted because the row order afterwards is not asserted.
            Assert.Equal(new[] { "A1", "C3" }, table.Rows.Cast<DataRow>().Select(r => (string)r["ORDERNO"]).OrderBy(v => v));
            // The helper index column is dropped once filtering is done.
            Assert.False(table.Columns.Contains("ks_index"));
        }

        [Fact]
        public void JsonTemplate_ArrayRepeatsItsElementPerRow_WithTheNamedColumns()
        {
            // An array holding one element. The names in braces are the columns the output needs.
            string template = "[{\"order\":\"{ORDERNO}\",\"state\":\"{STATUS}\"}]";
            var helper = new DataTableToJson();
            var columns = helper.GetColumns(template);
            // The calls run in this order: reduce the table to the named columns, split it,
            // flatten it, then replace the tokens.
            var tables = helper.SplitDataTable(helper.ReduceTable(Orders(), columns), columns);
            helper.FlatDataTables(tables);

            var json = Newtonsoft.Json.Linq.JArray.Parse(helper.ReplaceTokens(tables, template));

            // The one element is repeated for each row, in row order.
            Assert.Equal(new[] { "A1|open", "B2|shipped", "C3|open" }, json.Select(o => o["order"] + "|" + o["state"]));
            // Property order inside each element follows the template.
            Assert.Equal(new[] { "order", "state" }, ((Newtonsoft.Json.Linq.JObject)json[0]).Properties().Select(p => p.Name));
        }

        /// <summary>
        /// Loads ActionFactory by name from the KSAction assembly and calls its static
        /// getActionExecutor. Invoke wraps any exception in a TargetInvocationException, so the
        /// inner exception is returned as the result instead.
        /// </summary>
        private static object ExecutorFor(string typeDescription)
        {
            MethodInfo choose = typeof(KSAction.IActionExecutor).Assembly.GetType("KSAction.ActionFactory")
                .GetMethod("getActionExecutor", BindingFlags.Public | BindingFlags.Static);
            // A null description passes a null action.
            var action = typeDescription == null ? null : new MitaVel.KSAction { TypeDescription = typeDescription, RunProgram = new RunProgram(), SubmitSQL = new SubmitSQL() };
            try
            {
                return choose.Invoke(null, new object[] { action, CancellationToken.None });
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException;
            }
        }

        [Fact]
        public void ActionFactory_PicksTheExecutorByTypeDescription()
        {
            Assert.Equal("SubmitSQLExecutor", ExecutorFor("Submit SQL").GetType().Name);
            Assert.Equal("BatchScriptExecutor", ExecutorFor("Run Program").GetType().Name);
            Assert.Equal("SynergyExecutor", ExecutorFor("Synergy Workflow").GetType().Name);
            Assert.Equal("SynergyDocumentExecutor", ExecutorFor("Synergy Document").GetType().Name);
            // A null action gives a null executor, not an exception.
            Assert.Null(ExecutorFor(null));
            // Matching is exact: another spelling is refused.
            Assert.IsType<ArgumentException>(ExecutorFor("submit sql"));
        }

        [Fact]
        public void SynergyDocument_TypeFromRSynType_FieldsByFNameOrName_EmptyFieldsLeftOut()
        {
            object executor = ExecutorFor("Synergy Document");
            // GetDocumentProperties is a non-public instance method, so it is looked up with these
            // binding flags.
            MethodInfo build = executor.GetType().GetMethod("GetDocumentProperties", BindingFlags.NonPublic | BindingFlags.Instance);
            MappingInfo mapping = WelraBex.SynergyHelper.GetMappingInfo(
                "<Document><rSynType description=\"Invoice\">12</rSynType><rSynSubject>Order A1</rSynSubject>" +
                "<rSynAccount fname=\"AssociateID\">4711</rSynAccount><rSynProject></rSynProject></Document>");

            var properties = (List<PropertyData>)build.Invoke(executor, new object[] { mapping, "Body text" });

            // DocumentType comes from rSynType's element text, not its description attribute. An
            // fname attribute replaces the element-derived name (AssociateID). The empty
            // rSynProject is left out, and the body comes last.
            Assert.Equal(new[] { "DocumentType=12", "Subject=Order A1", "AssociateID=4711", "Body=Body text" }, properties.Select(p => p.Name + "=" + p.Value));
        }

        [Fact]
        public void UserListSubscribers_TakeTheUserLookupsDeliveryFlags()
        {
            var definition = new EventDefinition();
            // Two lookups with opposite flags: one for User, one for UserGroup.
            definition.AdvancedSubsDbLookups.Add(new SubscriberUser { SubscriberType = SubscriberTypes.User, Email = true, SMS = false });
            definition.AdvancedSubsDbLookups.Add(new SubscriberUser { SubscriberType = SubscriberTypes.UserGroup, Email = false, SMS = true });
            var users = new List<SubscriberUser> { new SubscriberUser(), new SubscriberUser { SMS = true } };

            SubscriberHelper.BuildSubscribers(new Event { EventDefinition = definition }, users, SubscriberTypes.UserList);

            // Every listed user takes the User lookup's flags, including the one that had SMS set
            // beforehand.
            Assert.All(users, u => { Assert.True(u.Email); Assert.False(u.SMS); });
        }
    }
}
