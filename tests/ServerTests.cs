using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CSharpInjection.Tests
{
    // The instrument requests typed into the example, with the instrument server stand-in running
    // as a process of its own.
    public class ServerTests
    {
        static readonly string Session = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.xml")).TrimEnd();

        static RunningProgram Server(int instrumentType)
        {
            // The server prints "Serving" only after host.Open, so once WaitFor returns its
            // address is listening.
            RunningProgram server = new RunningProgram("InstrumentServer.exe", instrumentType + " SN-1234 3.1.4 session.xml");
            server.WaitFor("Serving");
            return server;
        }

        [Fact]
        public void EachCallTypeReachesTheServer()
        {
            using (RunningProgram server = Server(2))
            using (RunningProgram example = RunningProgram.Example())
            {
                example.Send("GetIACinstrument_Data|2|0|0", "GetIACinstrument_Data|2|5|0", "GetIACinstrument_Data|2|6|0",
                             "GetIACinstrument_Data|2|2|5000", "GetIACinstrument_Data|3|2|5000", "GetIACinstrument_Data|2|3|0",
                             "GetIACinstrument_Data|2|7|0", "GetIACinstrument_Data|2|2|300",
                             "GetIACinstrument_Data|2|8|0", "GetIACinstrument_Data|2|2|300");
                string[] results = example.Finish();

                // Guid.Parse throws unless the first result is a Guid. That id must then appear in
                // the server's Unregister line.
                Guid client = Guid.Parse(results[0]);
                // The request with 300 after call type 7 times out. Call type 8 gives "IAC
                // disconnected", and the request after it finds no connection.
                Assert.Equal(new[] { "3.1.4", "SN-1234", Session, "err:Incorrect Device Connected", Session, Session,
                                     "err:Time out", "IAC disconnected", "err:No Connection" }, results.Skip(1));
                Assert.Contains("Unregister " + client, server.Output);
            }
        }

        [Fact]
        public void ServerDisconnectAndQuitReachTheModel()
        {
            using (RunningProgram server = Server(2))
            using (RunningProgram example = RunningProgram.Example())
            {
                example.Send("GetIACinstrument_Data|2|0|0");
                // Waiting on the server's log means the disconnect is sent only after the example
                // has reached the server. Waiting for the callback line means the model has heard
                // of it before the next request.
                server.WaitFor("GetinstrumentVersion");
                server.Send("disconnect");
                server.WaitFor("OnDeviceDisconnected reached");
                example.Send("GetIACinstrument_Data|2|2|5000");
                example.WaitFor("err:No Connection");
                server.Send("quit");

                // quit ends the server's loop. It then calls OnServerShuttingDown on each client
                // still registered and closes its host.
                server.Finish();
                Assert.Contains("OnServerShuttingDown reached", server.Output);
            }
        }

        [Fact]
        public void InstrumentOfTypeFourSendsThroughOnNewDataEx()
        {
            using (RunningProgram server = Server(4))
            using (RunningProgram example = RunningProgram.Example())
            {
                example.Send("GetIACinstrument_Data|4|0|0", "GetIACinstrument_Data|4|2|5000");

                // A type-4 server sends the session through OnNewDataEx, and it still arrives as
                // the second result.
                Assert.Equal(Session, example.Finish()[1]);
                Assert.Contains("OnNewDataEx reached", server.Output);
            }
        }

        [Fact]
        public void ModelNamesTheChangedPropertiesForAView()
        {
            // The model here lives in the test's own process, so its PropertyChanged events can be
            // collected directly.
            BrisaRo.IacCommModel model = BrisaRo.IacCommModel.getSingletonInstance;
            List<string> changed = new List<string>();
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            using (RunningProgram server = Server(2))
            {
                model.InstrumentGSIEnumSelect_CS(2);
                model.OnConnectCommandExecute_CS();
                model.OnClearCommandExecute_CS();
                model.OnDisconnectCommandExecute_CS();
                server.Finish();
            }

            // The list holds every change in the order raised, so an extra, missing or reordered
            // event fails the test.
            Assert.Equal(new[] { "InstrumentGSIEnum_propCS", "ConnectedState_propCS", "SerialNumber_propCS", "InstrumentVersion_propCS",
                                 "XmlDataString_propCS", "ConnectedState_propCS" }, changed);
        }

        [Fact]
        public void ConnectWithoutServerShowsTheErrorAndReturnsAGuid()
        {
            using (RunningProgram example = RunningProgram.Example())
            {
                // With no server, the connect request shows a message box; Finish presses Return
                // until the example exits.
                example.Send("GetIACinstrument_Data|2|0|0");
                example.AssertHeld();
                // The only result must still parse as a Guid.
                Guid.Parse(example.Finish("Return").Single());
            }
        }
    }
}
