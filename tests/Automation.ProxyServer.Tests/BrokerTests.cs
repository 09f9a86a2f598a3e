/*
 * Drives a running proxy over plain TCP clients and checks its broker commands. ECHO returns the
 * client ID. A consumer and a service that send REQCLIENTID with the same mapping are paired and
 * relay each other's text. Queries report service counts, mapper files, technology checks and a
 * browser-service close. All tests share one ProxyFixture through the "proxy" collection, so each
 * mapping is a fresh GUID to keep tests from pairing with each other's clients. Binding and loss
 * are read from lists the fixture fills from server events, and WaitFor polls them.
 */
namespace Automation.ProxyServer.Tests
{
    using System;
    using System.IO;
    using System.Threading;
    using Automation.ProxyServer.Properties;
    using Xunit;

    [Collection("proxy")]
    public class BrokerTests
    {
        private readonly ProxyFixture proxy;

        public BrokerTests(ProxyFixture proxy)
        {
            this.proxy = proxy;
        }

        private bool IsBound(Client consumer, Client service)
        {
            // The pair text matches the "consumer service" form the fixture records on
            // OnServiceBound. Reading Id costs an ECHO round trip on a client whose ID is not yet
            // cached.
            return ProxyFixture.WaitFor(() => { lock (this.proxy.Bound) return this.proxy.Bound.Contains(consumer.Id + " " + service.Id); });
        }

        [Fact]
        public void EchoAnswersTheClientId()
        {
            using (Client client = new Client())
            {
                string reply = client.Ask("ECHO");
                Guid id;
                Assert.StartsWith("ECHO:", reply);
                // The reply is "ECHO:" followed by the ID, so Substring(5) must parse as a GUID.
                Assert.True(Guid.TryParse(reply.Substring(5), out id));
            }
        }

        [Fact]
        public void ConsumerAndServiceOfOneMappingAreBoundAndExchangeMessages()
        {
            string mapping = Guid.NewGuid().ToString("N");
            using (Client service = new Client())
            using (Client consumer = new Client())
            using (Client unbound = new Client())
            using (Client lonelyService = new Client())
            {
                // IDs are cached here, before registration and before the service is disposed,
                // because reading Id later would need a live socket.
                string serviceId = service.Id, consumerId = consumer.Id;
                service.Tell("REQCLIENTID:Service;HTML;" + mapping);
                // Before the consumer registers, its count is 0 even though a service already
                // waits on the mapping.
                Assert.Equal("QUERY_SERVICE:0", consumer.Ask("QUERY_SERVICE:"));

                consumer.Tell("REQCLIENTID:Consumer;HTML;" + mapping);
                Assert.True(this.IsBound(consumer, service));
                Assert.Equal("QUERY_SERVICE:1", consumer.Ask("QUERY_SERVICE:"));

                consumer.Send("to the service");
                Assert.Equal("to the service", service.Receive());
                // The fixture's OnDataReceive handler records relayed text as well.
                lock (this.proxy.Received) Assert.Contains("to the service", this.proxy.Received);
                service.Send("to the consumer");
                Assert.Equal("to the consumer", consumer.Receive());

                // A client that never sent REQCLIENTID finds no service. A service alone on a
                // fresh mapping finds no consumer.
                Assert.Equal(Resources.ERROR_NO_SERVICE_FOUND, unbound.Ask("anyone?"));
                lonelyService.Tell("REQCLIENTID:Service;Flash;" + Guid.NewGuid().ToString("N"));
                Assert.Equal(Resources.ERROR_NO_CONSUMER_FOUND, lonelyService.Ask("anyone?"));

                service.Dispose();
                Assert.Equal("QUERY_SERVICE:0", consumer.Ask("QUERY_SERVICE:"));
                using (new Client())
                {
                    // Lost holds only client IDs, so the test searches for the saved service ID
                    // while one more client is connected.
                    Assert.True(ProxyFixture.WaitFor(() => { lock (this.proxy.Lost) return this.proxy.Lost.Contains(serviceId); }));
                }
            }
        }

        [Fact]
        public void LockedConnectionListWaitsForItsHolder()
        {
            bool entered = false;
            // entered turns true only once this thread gets the connection lock, so it stays false
            // while the test holds that lock.
            Thread other = new Thread(() => { this.proxy.Server.LockUnLockConnection(true); entered = true; this.proxy.Server.LockUnLockConnection(false); });
            this.proxy.Server.LockUnLockConnection(true);
            try
            {
                other.Start();
                // This gives the thread 300 ms to reach the lock. If entered is still false, the
                // thread is blocked.
                Thread.Sleep(300);
                Assert.False(entered);
            }
            finally
            {
                // The lock is released in finally, so the waiting thread is not left blocked if
                // the assertion fails.
                this.proxy.Server.LockUnLockConnection(false);
            }
            // Join waits up to 5 s for the thread to take the lock, set the flag and release the
            // lock.
            Assert.True(other.Join(5000) && entered);
        }

        [Fact]
        public void MapperFileOfTheConsumersTechnologyGoesToTheService()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Each run gets its own temp folder holding ServiceMappers.xml with one SERVICE entry.
            File.WriteAllText(Path.Combine(folder, "ServiceMappers.xml"), "<SERVICE type=\"SilverLight\"><MAP id=\"1\" /></SERVICE>");
            string mapping = Guid.NewGuid().ToString("N");
            using (Client service = new Client())
            using (Client consumer = new Client())
            {
                service.Tell("REQCLIENTID:Service;SilverLight;" + mapping);
                consumer.Tell("REQCLIENTID:Consumer;SilverLight;" + mapping);
                Assert.True(this.IsBound(consumer, service));

                consumer.Send("REQUEST_MAPPERFILE:" + folder);
                // The service must receive the file's SERVICE element wrapped in a CONFIGURATION
                // root after the consumer names the folder.
                Assert.Equal("<CONFIGURATION><SERVICE type=\"SilverLight\"><MAP id=\"1\" /></SERVICE></CONFIGURATION>", service.Receive());
                Assert.Equal("SEND_MAPPERFILE:" + folder, consumer.Ask("SEND_MAPPERFILE:"));
            }
        }

        [Fact]
        public void IsFlashHoldsForExactlyOneConnectedFlashService()
        {
            string mapping = Guid.NewGuid().ToString("N");
            using (Client flash = new Client())
            using (Client html = new Client())
            using (Client asker = new Client())
            {
                flash.Tell("REQCLIENTID:Service;Flash;" + mapping);
                html.Tell("REQCLIENTID:Service;HTML;" + mapping + "html");
                // The first mapping has one service of this technology. The second mapping, with
                // "html" appended, has a service of another technology and reports False.
                Assert.Equal("ISFLASH:True", asker.Ask("ISFLASH:" + mapping));
                Assert.Equal("ISFLASH:False", asker.Ask("ISFLASH:" + mapping + "html"));
                using (Client second = new Client())
                {
                    second.Tell("REQCLIENTID:Service;Flash;" + mapping);
                    // A second service of the same technology on the same mapping turns the answer
                    // to False, so exactly one is required.
                    Assert.Equal("ISFLASH:False", asker.Ask("ISFLASH:" + mapping));
                }
            }
        }

        [Fact]
        public void BrowserServiceIsReportedAndClosedByItsControlClassName()
        {
            string mapping = "controlClassName" + Guid.NewGuid().ToString("N");
            using (Client browser = new Client())
            using (Client asker = new Client())
            {
                browser.Tell("REQCLIENTID:Service;HTML;" + mapping);
                // "controlClassName" is 16 characters, so Substring(16) is the bare GUID and
                // Substring(17) drops its first character as well. The status must end with the
                // shorter form, and closing by the full GUID must answer True and end the
                // browser's socket.
                Assert.Equal("FIREFOXSOCKETKILLSTATUS" + mapping.Substring(17), asker.Ask("FIREFOX_SERVICE:"));
                Assert.Equal("CLOSEMOZILLASOCKET:True", asker.Ask("CLOSEMOZILLASOCKET:" + mapping.Substring(16)));
                Assert.True(browser.Ended());
            }
        }
    }
}
