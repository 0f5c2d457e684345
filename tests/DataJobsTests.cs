/*
 * Checks how the helper records database and messaging calls made inside a request. Each test
 * starts a request, runs a Begin/End pair with a client object, then reads back the records sent
 * for that finfo. A recorded command yields an entry record with the query text, the parameters
 * and a pipe-separated backend name. It then yields an exit record whose url is that backend name,
 * and both records carry the command object's hash code. When the call returns a Task or
 * ValueTask, the completing record is expected only after the task finishes. The theories at the
 * end call the connection-string parsers directly.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace ILRewriteProfilerHelper.Tests
{
    public class DataJobsTests : StandTest
    {
        const string SqlServer = "Server=tcp:db1,1433;Database=Sales;User ID=app;Password=secret";
        /// <summary>
        /// Protocol tcp, host db1 and port 1433 come from 'tcp:db1,1433', the database Sales and
        /// the user app come from their keys, and every other field is NA.
        /// </summary>
        const string SqlServerBackend = "tcp|db1|1433|NA|Sales|NA|NA|NA|NA|app|NA";

        /// <summary>
        /// Runs one Begin/End pair for a command that takes no extra arguments; returnValue lets a
        /// test pass a pending task whose completion is observed later.
        /// </summary>
        void Call<TCommand>(TCommand command, long finfo, object returnValue = null)
        {
            var state = ProfilerHelper.PriteriaBeginMethod<DataJobsTests, TCommand>(command, finfo);
            ProfilerHelper.PriteriaEndMethod<DataJobsTests, TCommand, object>(command, returnValue, null, in state);
        }

        /// <summary>
        /// Exactly two records are expected: the entry (eventType 0) with query, parameters and
        /// backend, then the exit (eventType 1) whose url is the backend. Both hash fields must
        /// equal command.GetHashCode() in decimal, which ties the pair to one object.
        /// </summary>
        void AssertCommandRecorded(object command, long finfo, string query, string param, string backend)
        {
            var sends = Sends(finfo);
            Assert.Equal(2, sends.Count);
            Assert.Equal(query, sends[0]["url"]);
            Assert.Equal(param, sends[0]["param"]);
            Assert.Equal(backend, sends[0]["backend"]);
            Assert.Equal(backend, sends[1]["url"]);
            Assert.Equal(new[] { "0", "1" }, sends.Select(r => r["eventType"]));
            Assert.All(sends, r => Assert.Equal(command.GetHashCode().ToString(), r["hash"]));
        }

        [Fact]
        public void SqlServerCommandIsRecordedWithQueryParametersAndBackend()
        {
            StartRequest();
            var command = new SqlCommand("SELECT * FROM orders WHERE id = @id AND note = @note", new SqlConnection(SqlServer));
            command.Parameters.AddWithValue("@id", 5);
            // A parameter with a null value is expected to print as NULL, and parameters are
            // joined with newlines in the form 'name: value'.
            command.Parameters.Add(new SqlParameter("@note", null));

            Call(command, 10);

            AssertCommandRecorded(command, 10, command.CommandText, "@id: 5\n@note: NULL", SqlServerBackend);
        }

        [Fact]
        public void LongSqlQueryIsCutTo2048Characters()
        {
            StartRequest();
            // The text has 7 + 3000 = 3007 characters, so the recorded url must be its first 2048.
            string text = "SELECT " + new string('x', 3000);

            Call(new SqlCommand(text, new SqlConnection(SqlServer)), 10);

            Assert.Equal(text.Substring(0, 2048), Sends(10)[0]["url"]);
        }

        [Fact]
        public void AsyncSqlCommandIsRecordedWhenItsTaskCompletes()
        {
            StartRequest();
            var command = new SqlCommand("SELECT 1", new SqlConnection(SqlServer));
            var completion = new TaskCompletionSource<SqlDataReader>();

            Call(command, 11, completion.Task);
            // Before SetResult no record with status 200 may exist; completing the task is what
            // produces it.
            Assert.DoesNotContain(Sends(11), r => r["status"] == "200");
            completion.SetResult(null);

            // The completion record carries the backend as url, done=1 and the same hash, so it
            // can be matched with its entry.
            Record done = Sends(11).Single(r => r["status"] == "200");
            Assert.Equal(SqlServerBackend, done["url"]);
            Assert.Equal("1", done["done"]);
            Assert.Equal(command.GetHashCode().ToString(), done["hash"]);
        }

        [Fact]
        public void CommandReturningAValueTaskIsRecordedWhenItCompletes()
        {
            StartRequest();
            var command = new MySqlCommand("SELECT 4", new MySqlConnection("Server=mysql1;Database=shop"));
            var completion = new TaskCompletionSource<object>();
            object reader = new object();

            var state = ProfilerHelper.PriteriaBeginMethod<DataJobsTests, MySqlCommand>(command, 36);
            // GetReturnValue must hand back a ValueTask still bound to the original task, so
            // returned.Result yields the same reader object once the task completes.
            ValueTask<object> returned = ProfilerHelper.PriteriaEndMethod<DataJobsTests, MySqlCommand, ValueTask<object>>(command, new ValueTask<object>(completion.Task), null, in state).GetReturnValue();
            Assert.DoesNotContain(Sends(36), r => r["status"] == "200");
            completion.SetResult(reader);

            Assert.Same(reader, returned.Result);
            Assert.Equal("1", Sends(36).Single(r => r["status"] == "200")["done"]);
        }

        [Fact]
        public void MySqlCommandIsRecordedWithItsBackend()
        {
            StartRequest();
            var command = new MySqlCommand("SELECT 2", new MySqlConnection("Server=mysql1;Port=3306;Database=shop;User ID=root"));

            Call(command, 12);

            // No parameters were added, so param is expected to be null; Port fills the port field
            // and User ID fills the user field.
            AssertCommandRecorded(command, 12, "SELECT 2", null, "NA|mysql1|3306|NA|shop|NA|NA|NA|NA|root|NA");
        }

        [Fact]
        public void PostgreSqlCommandIsRecordedWithItsBackend()
        {
            StartRequest();
            var command = new NpgsqlCommand("SELECT 3", new NpgsqlConnection("Host=pg1;Port=5432;Database=shop;Username=app"));

            Call(command, 13);

            // The keys Host and Username fill the same host and user fields as Server and User ID
            // do.
            AssertCommandRecorded(command, 13, "SELECT 3", null, "NA|pg1|5432|NA|shop|NA|NA|NA|NA|app|NA");
        }

        [Fact]
        public void OracleCommandIsRecordedWithItsParameters()
        {
            StartRequest();
            var command = new OracleCommand("SELECT * FROM emp WHERE id = :id", new OracleConnection("Data Source=ora1:1521/ORCL;User Id=scott"));
            command.Parameters.Add(new OracleParameter(":id", 5));
            command.Parameters.Add(new OracleParameter(":name", null));

            Call(command, 14);

            // The whole Data Source text, ora1:1521/ORCL, goes into the database field and is not
            // split into host and port.
            AssertCommandRecorded(command, 14, command.CommandText, ":id: 5\n:name: NULL", "NA|NA|NA|NA|ora1:1521/ORCL|NA|NA|NA|NA|scott|NA");
        }

        /// <summary>
        /// The Configuration string in host:port form is the only source for the backend name.
        /// </summary>
        public class Multiplexer { public string Configuration { get; set; } = "redis1:6379"; }
        public class RedisMessage { public string Command => "GET"; }

        [Fact]
        public void RedisCommandIsRecordedWithTheBackendFromTheConfiguration()
        {
            StartRequest();
            var multiplexer = new Multiplexer();
            object message = new RedisMessage();

            // The message goes by ref as the hook's argument, and its Command text GET becomes the
            // recorded url.
            var state = ProfilerHelper.PriteriaBeginMethod<DataJobsTests, Multiplexer, object>(multiplexer, 15, ref message);
            ProfilerHelper.PriteriaEndMethod<DataJobsTests, Multiplexer, object>(multiplexer, null, null, in state);

            // Host redis1 and port 6379 come from the value redis1:6379.
            AssertCommandRecorded(multiplexer, 15, "GET", null, "NA|redis1|6379|NA|NA|NA|NA|NA|NA|NA");
        }

        public class BsonElement { public string Name { get; set; } public object Value { get; set; } }
        public class BsonDocument
        {
            readonly BsonElement first;
            public BsonDocument(string name, object value) { first = new BsonElement { Name = name, Value = value }; }
            public BsonElement GetElement(int index) => first;
        }
        public class DatabaseNamespace { public string DatabaseName { get; set; } }
        /// <summary>
        /// The type exposes nothing public, so the helper can reach the command name, collection
        /// and database only through the private fields _command and _databaseNamespace.
        /// </summary>
        public class MongoCommand
        {
            private BsonDocument _command;
            private DatabaseNamespace _databaseNamespace = new DatabaseNamespace { DatabaseName = "shop" };
            public MongoCommand(string name, object value) { _command = new BsonDocument(name, value); }
        }
        public class MongoConnection { public EndPoint EndPoint { get; } = new DnsEndPoint("mongo1", 27017); }

        [Fact]
        public void MongoCommandIsRecordedAndItsTaskSendsTheFinalRecords()
        {
            StartRequest();
            var find = new MongoCommand("find", "users");
            var hello = new MongoCommand("hello", 1);
            object connection = new MongoConnection();
            var completion = new TaskCompletionSource<object>();

            var state = ProfilerHelper.PriteriaBeginMethod<DataJobsTests, MongoCommand, object>(find, 16, ref connection);
            ProfilerHelper.PriteriaEndMethod<DataJobsTests, MongoCommand, Task<object>>(find, completion.Task, null, in state);
            // Before completion there are two records: the entry and an exit with done=0.
            // Completing the task adds a second entry and a final exit with done=1, for four
            // records in all.
            int beforeCompletion = Sends(16).Count;
            completion.SetResult(null);
            // A 'hello' command is expected to record nothing, so the total stays at four.
            var skipped = ProfilerHelper.PriteriaBeginMethod<DataJobsTests, MongoCommand, object>(hello, 16, ref connection);
            ProfilerHelper.PriteriaEndMethod<DataJobsTests, MongoCommand, object>(hello, null, null, in skipped);

            // The database shop comes from _databaseNamespace, the host and port come from the
            // connection's DnsEndPoint, and the sixth field names the store type.
            const string backend = "NA|mongo1|27017|NA|shop|MongoDB|NA|NA|NA|NA|NA";
            var sends = Sends(16);
            Assert.Equal(2, beforeCompletion);
            // The url joins the first element's value, users, with the upper-cased command name,
            // giving users_FIND.
            Assert.Equal("users_FIND", sends[0]["url"]);
            Assert.Equal(backend, sends[0]["backend"]);
            Assert.Equal("0", sends[1]["done"]);
            Assert.Equal(4, sends.Count);
            Assert.Equal(("0", "users_FIND", backend), (sends[2]["eventType"], sends[2]["url"], sends[2]["backend"]));
            Assert.Equal(("1", backend, "1"), (sends[3]["eventType"], sends[3]["url"], sends[3]["done"]));
            Assert.All(sends, r => Assert.Equal(find.GetHashCode().ToString(), r["hash"]));
        }

        public class CosmosClient { public Uri Endpoint { get; } = new Uri("https://acct.documents.example:443/"); }
        /// <summary>
        /// The helper reaches the endpoint only through this private client field.
        /// </summary>
        public class TransportHandler { private CosmosClient client = new CosmosClient(); }

        [Fact]
        public void CosmosOperationIsRecordedAndAPathWithoutContainerIsNot()
        {
            StartRequest();
            var handler = new TransportHandler();
            object path = "dbs/shop/colls/orders", resource = "Document", operation = "Read";
            object databaseOnly = "dbs/shop";

            var state = ProfilerHelper.PriteriaBeginMethod<DataJobsTests, TransportHandler, object, object, object>(handler, 17, ref path, ref resource, ref operation);
            ProfilerHelper.PriteriaEndMethod<DataJobsTests, TransportHandler, object>(handler, null, null, in state);
            int recorded = Sends(17).Count;
            // This path has no colls segment, so this Begin must add no record; the count
            // comparison checks that.
            ProfilerHelper.PriteriaBeginMethod<DataJobsTests, TransportHandler, object, object, object>(handler, 17, ref databaseOnly, ref resource, ref operation);

            var sends = Sends(17);
            // orders is the collection segment of the path and READ is the upper-cased operation.
            Assert.Equal("orders_READ", sends[0]["url"]);
            Assert.Equal("NA|acct.documents.example|443|NA|shop|CosmosDB|NA|NA|NA|NA|NA", sends[0]["backend"]);
            Assert.Equal(recorded, sends.Count);
        }

        /// <summary>
        /// The backend is taken from this text: queue manager QM1, host mq1 and port 5672 come from
        /// the group after the comma, as in the parser test below.
        /// </summary>
        public class Channel { public override string ToString() => "Channel tcp(mq1:5672,QM1:mq1:5672)"; }

        [Fact]
        public void RabbitMqPublishAndConsumeNameTheBackendFromTheChannel()
        {
            StartRequest();
            var channel = new Channel();
            object exchange = "orders", routingKey = "new", mandatory = false, queue = "orders", autoAck = true, tag = "c1";

            var publish = ProfilerHelper.PriteriaBeginMethod<DataJobsTests, Channel, object, object, object>(channel, 18, ref exchange, ref routingKey, ref mandatory);
            ProfilerHelper.PriteriaEndMethod<DataJobsTests, Channel>(channel, null, in publish);
            var consume = ProfilerHelper.PriteriaBeginMethod<DataJobsTests, Channel, object, object, object>(channel, 19, ref queue, ref autoAck, ref tag);
            ProfilerHelper.PriteriaEndMethod<DataJobsTests, Channel>(channel, null, in consume);

            const string backend = "QM1|mq1|5672|NA|NA|NA|NA|NA|NA|NA|NA";
            // Publish (18) and consume (19) must name the same backend, in the entry's backend
            // field and in the exit's url.
            foreach (long finfo in new long[] { 18, 19 })
            {
                var sends = Sends(finfo);
                Assert.Equal(backend, sends[0]["backend"]);
                Assert.Equal(backend, sends[1]["url"]);
            }
        }

        /// <summary>
        /// Local instance forms such as '.\SQLEXPRESS' and the '\\.\pipe' path name this machine,
        /// so {machine} is replaced with Environment.MachineName. A comma inside Database, as in
        /// 'a,b', becomes '_', and Port supplies the port when Server has none.
        /// </summary>
        [Theory]
        [InlineData("Server=tcp:db1,1433;Database=Sales;User ID=app", "tcp|db1|1433|NA|Sales|NA|NA|NA|NA|app|NA")]
        [InlineData(@"Server=.\SQLEXPRESS;Initial Catalog=Sales", "NA|{machine}|NA|NA|Sales|NA|NA|NA|NA|NA|NA")]
        [InlineData(@"Server=\\.\pipe\sql\query;Database=Sales", "NA|{machine}|NA|NA|Sales|NA|NA|NA|NA|NA|NA")]
        [InlineData(@"Server=\\sqlbox\pipe\sql\query;Database=Sales", "NA|sqlbox|NA|NA|Sales|NA|NA|NA|NA|NA|NA")]
        [InlineData("Server=np:db2\\INST;Database=Sales", "np|db2|NA|NA|Sales|NA|NA|NA|NA|NA|NA")]
        [InlineData("Server=db3;Port=1444;Database=a,b", "NA|db3|1444|NA|a_b|NA|NA|NA|NA|NA|NA")]
        [InlineData("Server=db4,1433;Database=Sales", "NA|db4|1433|NA|Sales|NA|NA|NA|NA|NA|NA")]
        [InlineData("Data Source=db5.example.com;Initial Catalog=Sales", "NA|db5.example.com|NA|NA|Sales|NA|NA|NA|NA|NA|NA")]
        [InlineData(@"Data Source=.\SQLEXPRESS;Initial Catalog=Sales", "NA|{machine}|NA|NA|Sales|NA|NA|NA|NA|NA|NA")]
        public void SqlServerConnectionStringGivesTheBackendName(string connectionString, string expected)
        {
            Assert.Equal(expected.Replace("{machine}", Environment.MachineName), ProfilerHelper.getBackendNameForSql(connectionString));
        }

        /// <summary>
        /// The descriptor form yields protocol TCP, the host upper-cased with each '.' written as
        /// &amp;#46;, port 1521, user scott, and the service name with '_' written as &amp;#95;.
        /// The plain form leaves the last two fields empty.
        /// </summary>
        [Theory]
        [InlineData("Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db.example.com)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=orcl_main)));User Id=scott",
                    "TCP|DB&#46;EXAMPLE&#46;COM|1521|NA||NA|NA|NA|NA|scott|orcl&#95;main")]
        [InlineData("Data Source=ora1/ORCL", "NA|NA|NA|NA|ora1/ORCL|NA|NA|NA|NA||")]
        public void OracleConnectionStringGivesTheEscapedBackendName(string connectionString, string expected)
        {
            Assert.Equal(expected, ProfilerHelper.getBackendNameForOracle(connectionString));
        }

        [Fact]
        public void MqConnectionStringNamesTheQueueManagerHostAndPort()
        {
            // The group after the comma, QM1:h2:1415, gives queue manager, host and port, and
            // h1:1414 is not used. Input without that second group is expected to throw
            // IndexOutOfRangeException.
            Assert.Equal("QM1|h2|1415|NA|NA|NA|NA|NA|NA|NA|NA", ProfilerHelper.getConnectionStringForMQ("tcp(h1:1414,QM1:h2:1415)"));
            Assert.Throws<IndexOutOfRangeException>(() => ProfilerHelper.getConnectionStringForMQ("tcp(h1:1414)"));
        }
    }
}
