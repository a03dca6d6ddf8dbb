using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

using ApiMsg= XmlManagedMsg.ApiMsg;
using TableType = GALLANIX.Util.DBTableTracker.TableEventRegistrationManager.TableType;

namespace GALLANIX.Util.DBTableTracker.Tests
{
    /// <summary>
    /// Needs the broker that broker.sh starts.
    /// </summary>
    public class DBTableTrackerTests
    {
        /// <summary>
        /// Holds three tables: APP_Application with rows I/7, U/8 and D/9, UMUsers with one row,
        /// and NoSuchTable with no rows. Consumers registered for APP_Application are expected to
        /// get only the first.
        /// </summary>
        private static readonly string message = "<ChangeTracking><ctTableList><ChangeTrackingTableInfo><name>APP_Application</name><ctRowList>" +
            Row("I", 7) + Row("U", 8) + Row("D", 9) + "</ctRowList></ChangeTrackingTableInfo>" +
            "<ChangeTrackingTableInfo><name>UMUsers</name><ctRowList>" + Row("I", 1) + "</ctRowList></ChangeTrackingTableInfo>" +
            "<ChangeTrackingTableInfo><name>NoSuchTable</name></ChangeTrackingTableInfo></ctTableList></ChangeTracking>";

        private static string Row(string operation, int id)
        {
            return "<ChangeTrackingRowInfo><sysChangeOperation>" + operation + "</sysChangeOperation><primaryKeyInfo><APP_Application><id>" +
                id + "</id></APP_Application></primaryKeyInfo></ChangeTrackingRowInfo>";
        }

        /// <summary>
        /// Queues each ProcessMessage call in a blocking collection so the test thread can wait for
        /// calls made on another thread.
        /// </summary>
        private class RecordingConsumer : EntityMsgConsumer
        {
            private BlockingCollection<Tuple<string, TableType>> calls = new BlockingCollection<Tuple<string, TableType>>();

            public RecordingConsumer() : base("Recording") {}

            public override void ProcessMessage(string message, TableType tableType)
            {
                calls.Add(Tuple.Create(message, tableType));
            }

            public ApiMsg.ChangeTrackingTableInfo Next()
            {
                Tuple<string, TableType> call;
                // Waits up to 20 seconds for a call, and fails if none comes.
                Assert.True(calls.TryTake(out call, TimeSpan.FromSeconds(20)), "no ProcessMessage call");
                Assert.Equal(TableType.APP_Application, call.Item2);
                ApiMsg.ChangeTrackingTableInfo table = new ApiMsg.ChangeTrackingTableInfo();
                // Decodes the call as one ChangeTrackingTableInfo, so each call is expected to
                // carry a single table element rather than the whole ChangeTracking.
                XmlManagedMsg.XMLDecoder.ReadXml(call.Item1, table);
                Assert.Equal("APP_Application", table.name);
                return table;
            }
        }

        [Fact]
        public void EachModuleGetsItsOwnCopyDispatchedByTable()
        {
            // A fresh suffix gives each run module names not used before.
            string run = Guid.NewGuid().ToString("N");
            RecordingConsumer[] consumers = { new RecordingConsumer(), new RecordingConsumer() };
            // The two subscribers use different module names, and the test expects each of them to
            // receive its own copy.
            new ChangeTrackingTopicSubscriber("stomp://127.0.0.1:61613", "A" + run).AddEntityChangeTrackingConsumer(consumers[0], TableType.APP_Application);
            new ChangeTrackingTopicSubscriber("stomp://127.0.0.1:61613", "B" + run).AddEntityChangeTrackingConsumer(consumers[1], TableType.APP_Application);

            // A plain STOMP SEND of the message, then of a marker: a queue hands them on in order.
            using (TcpClient client = new TcpClient("127.0.0.1", 61613))
            {
                // The leading NUL ends the frame written before it, so "CONNECT…\n\n" + send forms
                // two complete frames.
                string send = "\0SEND\ndestination:/topic/VirtualTopic.CHANGE_TRACKING\n\n";
                byte[] frames = Encoding.UTF8.GetBytes("CONNECT\naccept-version:1.2\nhost:127.0.0.1\n\n" + send + message + send +
                    "<ChangeTracking><ctTableList><ChangeTrackingTableInfo><name>APP_Application</name></ChangeTrackingTableInfo></ctTableList></ChangeTracking>" +
                    "\0DISCONNECT\nreceipt:sent\n\n\0");
                client.GetStream().Write(frames, 0, frames.Length);
                // Blocks until the connection closes, so the sends have reached the broker before
                // the assertions wait on the consumers.
                new StreamReader(client.GetStream()).ReadToEnd();
            }

            foreach (RecordingConsumer consumer in consumers)
            {
                ApiMsg.ChangeTrackingTableInfo table = consumer.Next();
                // Rows must arrive in their sent order.
                Assert.Equal(new[] { "I", "U", "D" }, table.ctRowList.Select(row => row.sysChangeOperation));
                Assert.Equal(new[] { 7, 8, 9 }, table.ctRowList.Select(row => row.primaryKeyInfo.APP_Application.id));
                // The second call must be the empty marker, which also proves that the UMUsers and
                // NoSuchTable sections produced no call in between, since Next checks the table.
                Assert.Empty(consumer.Next().ctRowList);
            }
        }

        [Fact]
        public void RegistrationRules()
        {
            TableEventRegistrationManager manager = TableEventRegistrationManager.Instance;
            // The manager is a single shared instance.
            Assert.Same(manager, TableEventRegistrationManager.Instance);
            RecordingConsumer consumer = new RecordingConsumer();

            Assert.Empty(manager.GetRegistrations(TableType.JMJobStats));
            // An unknown table gives an empty list, and removal returns false instead of throwing.
            Assert.False(manager.RemoveRegistration(TableType.JMJobStats, consumer));

            manager.AddRegistration(TableType.APP_Client, consumer);
            // Adding the same consumer twice must leave one registration.
            manager.AddRegistration(TableType.APP_Client, consumer);
            Assert.Equal(new EntityMsgConsumer[] { consumer }, manager.GetRegistrations(TableType.APP_Client));
            Assert.True(manager.RemoveRegistration(TableType.APP_Client, consumer));
            // Once removed, a second removal reports false.
            Assert.False(manager.RemoveRegistration(TableType.APP_Client, consumer));
        }

        [Fact]
        public void SampleConsumerLogsTheTable()
        {
            ApiMsg.ChangeTracking changeTracking = new ApiMsg.ChangeTracking();
            XmlManagedMsg.XMLDecoder.ReadXml(message, changeTracking);
            // Re-encodes the first table, APP_Application, on its own, in the form consumers
            // receive.
            string table = XmlManagedMsg.XMLEncoder.encode(changeTracking.ctTableList[0]);

            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // Console output is redirected to capture the log and restored right after the call.
            Console.SetOut(log);
            new SampleEntityConsumer("SubClient").ProcessMessage(table, TableType.APP_Application);
            Console.SetOut(console);
            Assert.Contains("Processing changes to App_Application table from SQL. Message : [" + table + "]", log.ToString());
        }
    }
}
