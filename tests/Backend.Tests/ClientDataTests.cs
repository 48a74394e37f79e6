/*
 * Each test calls one client-data class directly on inputs built in memory: a data table, an
 * in-memory query store, event deliverables, a web API definition or chart JSON. It then asserts
 * on what the class returns or writes. Services that take a logger get the shared one. The other
 * constructor arguments are passed as null. Only the chart test touches the disk, in a fresh temp
 * folder that it removes in a finally block, so a failing assert still cleans up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GarbeTec;
using GarbeTec.Exceptions;
using KSClientDAO;
using KSClientDAO.Charts;
using KSClientDAO.Services;
using KSContracts;
using KSContracts.KSDAO;
using KSEnum;
using KSLogger;
using KSReport;
using MitaVel;
using RestSharp;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Client-data rules that need no server: QueryService's date columns and query upgrade,
    /// EventService's repeat-tag check, how WebApiExecutor builds a request, how chart builders
    /// are chosen and how a chart report is drawn.
    /// </summary>
    public class ClientDataTests
    {
        /// <summary>
        /// One logger fetched by category name and passed to every service below whose constructor
        /// takes one.
        /// </summary>
        private readonly IKSLogger logger = KSLoggerFactory.getInstance().getKSLogger("ClientDAO");

        [Fact]
        public void DateColumnsBecomeShortDatesAndOtherColumnsKeepTheirValues()
        {
            // The source table has an int column at index 0 and a DateTime column at index 1. Its
            // second row holds DBNull in the date column, so the null path is covered as well as a
            // real date.
            var source = new DataTable();
            source.Columns.Add("id", typeof(int));
            source.Columns.Add("due", typeof(DateTime));
            source.Rows.Add(7, new DateTime(2024, 3, 5));
            source.Rows.Add(8, DBNull.Value);

            var target = new DataTable();
            // The list names column position 1 ("due") as a date column. The target starts with no
            // columns, so GenerateDataTable has to create them from the source before it copies
            // the rows.
            new QueryService(logger, null, null).GenerateDataTable(target, source, new List<int> { 1 });

            Assert.Equal(typeof(int), target.Columns["id"].DataType);
            // Only the listed column changes type, to string. "id" keeps its int type and its
            // values.
            Assert.Equal(typeof(string), target.Columns["due"].DataType);
            // The expected text comes from ToShortDateString rather than a fixed literal, because
            // the short-date format depends on the current culture.
            Assert.Equal(new DateTime(2024, 3, 5).ToShortDateString(), target.Rows[0]["due"]);
            Assert.Equal(7, target.Rows[0]["id"]);
            // A DBNull date is copied as DBNull and is not formatted.
            Assert.Equal(DBNull.Value, target.Rows[1]["due"]);
        }

        /// <summary>
        /// An in-memory IQueriesDAO. GetQueryDetails uses Single on the Id, so it throws unless
        /// exactly one stored query matches. SaveQuery records every query handed to it, so the
        /// test can see which queries were upgraded.
        /// </summary>
        private class FakeQueries : IQueriesDAO
        {
            public readonly List<Query> Stored = new List<Query>();
            public readonly List<Query> Saved = new List<Query>();
            public Query GetQueryDetails(Query inQuery) { return Stored.Single(q => q.Id == inQuery.Id); }
            public void FillQueryParameters(int eventId, Query query) { }
            public int SaveQuery(Query q) { Saved.Add(q); return q.Id; }
            /// <summary>
            /// Returns every stored query whatever the connection id, so both queries reach the
            /// upgrade.
            /// </summary>
            public List<Query> GetQueriesByConnectionId(int connectionId) { return Stored; }
        }

        [Fact]
        public void UpgradeQueriesRenamesTablesAndRequotesTheirColumns()
        {
            var queries = new FakeQueries();
            var plain = new Query { Id = 1, SelectedTablesDB = "[Orders]\u0001o![dbo].[Lines]" };
            plain.ColumnsDB = "[Orders].[Id]\u0001o.[Qty]";
            // A query with a Ukey. The assertions below expect it never to be saved, so upgraded
            // queries number 1, not 2.
            var keyed = new Query { Id = 2, Ukey = "k", SelectedTablesDB = "[Orders]" };
            queries.Stored.Add(plain);
            queries.Stored.Add(keyed);

            // The connection quotes identifiers with a double quote on both sides, so bracketed
            // names are rewritten with these characters.
            var connection = new ClientConnection { Id = 4, Alias_char_left = "\"", Alias_char_right = "\"" };
            // The schema-qualified names the bracketed tables are matched against. A bare [Orders]
            // resolves to the "dbo"."Orders" entry.
            var tables = new List<TableDefintion>
            {
                new TableDefintion { name = "\"dbo\".\"Orders\"" },
                new TableDefintion { name = "\"dbo\".\"Lines\"" }
            };

            int upgraded = new QueryService(logger, queries, null).UpgradeQueries(new KS_Application { Connection = connection }, tables);

            // The return value counts the queries that were changed and saved, here only the plain
            // one.
            Assert.Equal(1, upgraded);
            Assert.Same(plain, queries.Saved.Single());
            Assert.Equal("\"dbo\".\"Orders\"", plain.SelectedTables[0].name);
            // A table that had no alias gets its new full name as its alias too.
            Assert.Equal("\"dbo\".\"Orders\"", plain.SelectedTables[0].alias);
            Assert.Equal("\"dbo\".\"Lines\"", plain.SelectedTables[1].name);
            Assert.Equal("o", plain.SelectedTables[1].alias);
            // A column prefixed by a table name takes the table's new qualified name. A column
            // prefixed by an alias keeps the alias, and only its column part is requoted.
            Assert.Equal("\"dbo\".\"Orders\".\"Id\"", plain.ColumnList[0].Name);
            Assert.Equal("o.\"Qty\"", plain.ColumnList[1].Name);
        }

        /// <summary>
        /// Wraps one deliverable in an otherwise empty event definition, so ValidateToExecute
        /// checks just that deliverable.
        /// </summary>
        private static EventDefinition EventWith(IDeliverable deliverable)
        {
            return new EventDefinition { Deliverables = new List<IDeliverable> { deliverable } };
        }

        [Fact]
        public void MismatchedRepeatTagsStopAnEventWithTheirCode()
        {
            // The cast selects the constructor overload that takes an IKSEventDAO when null is
            // passed.
            var service = new EventService((IKSEventDAO)null);
            // Both tag styles pass when balanced: brace tags inside HTML, and tags written as HTML
            // comments around a table row.
            service.ValidateToExecute(EventWith(new EmailDeliverable { MessageText = "<p>{BEGIN*REPEAT}{Name}{END*REPEAT}</p>" }));
            service.ValidateToExecute(EventWith(new EmailDeliverable { MessageText = "<!--BEGIN*REPEAT--><tr><td>{Name}</td></tr><!--END*REPEAT-->" }));

            // A BEGIN tag with no END tag is refused, with the email-specific code.
            var email = Assert.Throws<EventDefinitionException>(() =>
                service.ValidateToExecute(EventWith(new EmailDeliverable { MessageText = "{BEGIN*REPEAT}{Name}" })));
            Assert.Equal(EventErrorCodeEnum.MismatchReEmailTags, email.Code);
            // An END tag before its BEGIN tag fails even though the counts match, so the order of
            // the tags is checked and not just their number. SMS has its own code.
            var sms = Assert.Throws<EventDefinitionException>(() =>
                service.ValidateToExecute(EventWith(new SMSDeliverable { Message = "{END*REPEAT}{BEGIN*REPEAT}" })));
            Assert.Equal(EventErrorCodeEnum.MismatchReSMSTags, sms.Code);
            // Two BEGIN tags and one END tag are refused, and webcast deliverables report their
            // own code.
            var webcast = Assert.Throws<EventDefinitionException>(() =>
                service.ValidateToExecute(EventWith(new WebcastDeliverable { Message = "{BEGIN*REPEAT}{BEGIN*REPEAT}{END*REPEAT}" })));
            Assert.Equal(EventErrorCodeEnum.MismatchReWebcastTags, webcast.Code);
        }

        [Fact]
        public void WebApiRequestPlacesParametersByTypeAndSignsIt()
        {
            // The credentials are stored AES-encrypted. The Basic header asserted below carries
            // them in clear, so BuildRequest has to decrypt them.
            var api = new WebAPIDefinition
            {
                URI = "http://api.example.invalid",
                Resource = "orders/{id}",
                Method = "post",
                Format = "JSON",
                AuthorizationType = AuthorizationTypeEnum.BasicAuth,
                Username = AESCryption.EncryptStringAES("ann"),
                Password = AESCryption.EncryptStringAES("secret")
            };
            // The ParameterType strings are the designer's texts. Each one maps to a RestSharp
            // parameter type, and the body uses the REQUEST_BODY constant.
            api.Parameters.Add(new WebAPIParameter { Name = "id", Value = "42", ParameterType = "URL Segment" });
            api.Parameters.Add(new WebAPIParameter { Name = "X-Trace", Value = "t1", ParameterType = "Header" });
            api.Parameters.Add(new WebAPIParameter { Name = "status", Value = "open", ParameterType = "Query String" });
            api.Parameters.Add(new WebAPIParameter { Name = "body", Value = "{\"a\":1}", ParameterType = WebApiExecutor.REQUEST_BODY });

            var executor = new WebApiExecutor(logger);
            IRestRequest request = executor.BuildRequest(api);
            // Single throws if a name is missing or repeated, so each lookup also proves that
            // exactly one parameter carries that name.
            Func<string, Parameter> find = name => request.Parameters.Single(p => p.Name == name);

            // The lower-case "post" is still parsed to Method.POST.
            Assert.Equal(Method.POST, request.Method);
            Assert.Equal(ParameterType.UrlSegment, find("id").Type);
            Assert.Equal(ParameterType.HttpHeader, find("X-Trace").Type);
            Assert.Equal(ParameterType.QueryString, find("status").Type);
            Assert.Equal("{\"a\":1}", request.Parameters.Single(p => p.Type == ParameterType.RequestBody).Value);
            // For a RestSharp request-body parameter the Name holds the content type. The JSON
            // format yields application/json.
            Assert.Equal("application/json", request.Parameters.Single(p => p.Type == ParameterType.RequestBody).Name);
            Assert.Equal("Basic YW5uOnNlY3JldA==", find("Authorization").Value);
            // BuildUri fills the {id} segment from the URL-segment parameter and appends the
            // query-string parameter. The header and the body do not appear in the URI.
            Assert.Equal("http://api.example.invalid/orders/42?status=open", executor.BuildClient(api).BuildUri(request).ToString());

            // With OAuth2 the bearer token is read from the Authorizations entry named
            // access_token instead of from the username and password.
            api.AuthorizationType = AuthorizationTypeEnum.OAuth2;
            api.Authorizations.Add(new WebAPIAuthorization { Name = "access_token", Value = "tok" });
            Assert.Equal("Bearer tok", executor.BuildRequest(api).Parameters.Single(p => p.Name == "Authorization").Value);
            // A response whose error code is InvalidAuthenticationToken counts as an expired
            // token. An ordinary payload does not.
            Assert.True(executor.WebApiTokenExpired("{\"error\":{\"code\":\"InvalidAuthenticationToken\"}}"));
            Assert.False(executor.WebApiTokenExpired("{\"value\":[]}"));
        }

        [Fact]
        public void ChartTypeChoosesTheBuilder()
        {
            // Builds the chart settings text with the chart type after the {type} key and a title.
            // Only the type changes between calls.
            Func<string, ChartBuilder> create = type => ChartBuilderFactory.CreateChartBuilder(new Query(), "{type}\u0001" + type + "\u0001\u0001{title}\u0001Sales", logger);
            // "bar" and "Column" both map to the column builder.
            Assert.IsType<ColumnBuilder>(create("bar"));
            Assert.IsType<ColumnBuilder>(create("Column"));
            Assert.IsType<PieBuilder>(create("pie"));
            // "line" yields no builder and returns null. An unknown type such as "radar" throws
            // ArgumentException.
            Assert.Null(create("line"));
            Assert.Throws<ArgumentException>(() => create("radar"));
        }

        /// <summary>
        /// A minimal report: just the output file and the format the executor draws to.
        /// </summary>
        private static KSOutReport ChartReport(KSReportDefinitionBase.ReportFormatEnum format, string file)
        {
            return new KSOutReport { PrintFileName = file, ReportDetails = new KSReportDetails { OutputFormat = format } };
        }

        [Fact]
        public void ChartReportIsDrawnInTheRequestedFormat()
        {
            // A unique folder name per run keeps repeated or parallel runs from sharing files.
            string dir = Path.Combine(Path.GetTempPath(), "kschart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var executor = new ChartReportExecutor(logger, null);
                // A column chart with two categories and the values 10 and 30. Those values give
                // the 3.0 height ratio checked below.
                string column = "{\"chart\":{\"type\":\"column\"},\"title\":{\"text\":\"Sales\"},\"xAxis\":{\"title\":{\"text\":\"Region\"},\"categories\":[\"North\",\"South\"]},"
                                + "\"yAxis\":{\"title\":{\"text\":\"Total\"}},\"series\":[{\"name\":\"Sales\",\"data\":[10,30]}]}";
                string svgFile = Path.Combine(dir, "c.svg");
                executor.RenderReport(ChartReport(KSReportDefinitionBase.ReportFormatEnum.SVG, svgFile), column);
                string svg = File.ReadAllText(svgFile);
                Assert.Contains(">North<", svg);
                Assert.Contains(">Sales<", svg);
                // The bars' heights follow the values: South (30) is three times North (10).
                List<double> heights = Regex.Matches(svg, "<rect x=\"[^\"]+\" y=\"[^\"]+\" width=\"[^\"]+\" height=\"([0-9.]+)\" fill=\"#7cb5ec\"")
                    .Cast<Match>().Select(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                // Only rects in the series fill colour count, one per data point, so axis and
                // background rects are excluded.
                Assert.Equal(2, heights.Count);
                // Precision 2 rounds both sides to two decimals, which tolerates rounding in the
                // drawn heights.
                Assert.Equal(3.0, heights[1] / heights[0], 2);

                // Pie slices of 1 and 3. B's share is 3 / (1 + 3) = 75 %.
                string pie = "{\"chart\":{\"type\":\"pie\"},\"title\":{\"text\":\"Mix\"},\"series\":[{\"data\":[{\"name\":\"A\",\"y\":1},{\"name\":\"B\",\"y\":3}]}]}";
                // The same SVG file is overwritten, so the checks below see only the pie.
                executor.RenderReport(ChartReport(KSReportDefinitionBase.ReportFormatEnum.SVG, svgFile), pie);
                svg = File.ReadAllText(svgFile);
                // One path per slice, two in all.
                Assert.Equal(2, Regex.Matches(svg, "<path ").Count);
                // The slice label reads name: percent, with one decimal.
                Assert.Contains("B: 75.0 %", svg);

                string pngFile = Path.Combine(dir, "c.png");
                executor.RenderReport(ChartReport(KSReportDefinitionBase.ReportFormatEnum.PNG, pngFile), column);
                // The file must begin with these four header bytes.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(pngFile).Take(4).ToArray());

                // Charts cannot be drawn as PDF: the executor throws NotSupportedException.
                Assert.Throws<NotSupportedException>(() =>
                    executor.RenderReport(ChartReport(KSReportDefinitionBase.ReportFormatEnum.PDF, Path.Combine(dir, "c.pdf")), column));
            }
            finally
            {
                // A recursive delete removes the folder together with the files written above.
                Directory.Delete(dir, true);
            }
        }
    }
}
