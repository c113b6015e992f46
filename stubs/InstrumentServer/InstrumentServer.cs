// Stand-in for the instrument maker's server, which can't be had here. It hosts
// IInstrumentPublicInterfaceService at net.pipe://localhost/InstrumentInterfaceService/Server for
// one attached instrument, named by its arguments: type number, serial number, version and a file
// with its session XML. Lines on its standard input stand for the instrument: `disconnect`,
// `connect`, and `quit`, which ends the server. It prints each call it gets and any failure that a
// callback returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using GrasonStadler.PublicInterface;

namespace InstrumentServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    class InstrumentServer : IInstrumentPublicInterfaceService
    {
        readonly int instrumentType;
        readonly string serialNumber;
        readonly Version version;
        readonly Dictionary<Guid, GsiInstruments> clients = new Dictionary<Guid, GsiInstruments>();
        string session;
        bool connected = true;

        InstrumentServer(int instrumentType, string serialNumber, Version version, string session)
        {
            this.instrumentType = instrumentType;
            this.serialNumber = serialNumber;
            this.version = version;
            this.session = session;
        }

        static void Main(string[] args)
        {
            InstrumentServer server = new InstrumentServer(int.Parse(args[0]), args[1], new Version(args[2]), File.ReadAllText(args[3]));
            ServiceHost host = new ServiceHost(server);
            host.AddServiceEndpoint(typeof(IInstrumentPublicInterfaceService), new NetNamedPipeBinding(), "net.pipe://localhost/InstrumentInterfaceService/Server");
            host.Open();
            Console.WriteLine("Serving " + GsiInstrumentConstants.ToGsiInstrumentEnum(server.instrumentType) + ", serial " + server.serialNumber + ", version " + server.version);

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                if (line == "disconnect" || line == "connect")
                {
                    server.connected = line == "connect";
                    foreach (Guid client in server.Clients())
                    {
                        if (server.connected) server.DeviceConnected(client);
                        else server.DeviceDisconnected(client);
                    }
                }
            }
            foreach (Guid client in server.Clients())
            {
                server.Callback(client, "OnServerShuttingDown", channel => channel.OnServerShuttingDown());
            }
            host.Close();
        }

        // Instruments of type 4 and up are called back through the Ex forms, with the type number.
        bool UsesEx
        {
            get { return instrumentType >= 4; }
        }

        void DeviceConnected(Guid client)
        {
            if (UsesEx) Callback(client, "OnDeviceConnectedEx", channel => channel.OnDeviceConnectedEx(serialNumber, instrumentType));
            else Callback(client, "OnDeviceConnected", channel => channel.OnDeviceConnected(serialNumber, (GsiInstruments)instrumentType));
        }

        void DeviceDisconnected(Guid client)
        {
            if (UsesEx) Callback(client, "OnDeviceDisconnectedEx", channel => channel.OnDeviceDisconnectedEx(instrumentType));
            else Callback(client, "OnDeviceDisconnected", channel => channel.OnDeviceDisconnected((GsiInstruments)instrumentType));
        }

        List<Guid> Clients()
        {
            lock (clients) return new List<Guid>(clients.Keys);
        }

        void Callback(Guid client, string name, Action<IInstrumentPublicInterfaceCallbacks> call)
        {
            IInstrumentPublicInterfaceCallbacks channel = new ChannelFactory<IInstrumentPublicInterfaceCallbacks>(new NetNamedPipeBinding(),
                new EndpointAddress("net.pipe://localhost/InstrumentInterfaceService/Client_" + client)).CreateChannel();
            try
            {
                call(channel);
                Console.WriteLine(name + " reached " + client);
            }
            catch (Exception exc)
            {
                Console.WriteLine(name + " to " + client + " failed: " + exc.GetType() + ": " + exc.Message);
            }
            finally
            {
                ((ICommunicationObject)channel).Close();
            }
        }

        static void Log(string call, object argument)
        {
            Console.WriteLine(call + " " + argument);
        }

        // Whether the attached instrument is this one and connected.
        bool Attached(int instrument)
        {
            return connected && instrument == instrumentType;
        }

        public void Register(Guid clientId, GsiInstruments instrument)
        {
            Log("Register", clientId + " " + instrument);
            lock (clients) clients[clientId] = instrument;
        }

        public void Unregister(Guid clientId)
        {
            Log("Unregister", clientId);
            lock (clients) clients.Remove(clientId);
        }

        public bool IsConnected(GsiInstruments instrument)
        {
            Log("IsConnected", instrument);
            return Attached((int)instrument);
        }

        public string GetSerialNumber(GsiInstruments instrument)
        {
            Log("GetSerialNumber", instrument);
            return Attached((int)instrument) ? serialNumber : null;
        }

        public Version GetinstrumentVersion(GsiInstruments instrument)
        {
            Log("GetinstrumentVersion", instrument);
            return Attached((int)instrument) ? version : null;
        }

        public bool IsConnectedEx(int instrumentGsiType)
        {
            Log("IsConnectedEx", instrumentGsiType);
            return Attached(instrumentGsiType);
        }

        public string GetSerialNumberEx(int instrumentGsiType)
        {
            Log("GetSerialNumberEx", instrumentGsiType);
            return Attached(instrumentGsiType) ? serialNumber : null;
        }

        public Version GetinstrumentVersionEx(int instrumentGsiType)
        {
            Log("GetinstrumentVersionEx", instrumentGsiType);
            return Attached(instrumentGsiType) ? version : null;
        }

        // The session goes back through the client's own address, not as the return value.
        public void RequestData(Guid clientId, GsiInstruments instrument)
        {
            Log("RequestData", clientId + " " + instrument);
            string data = session;
            if (!Attached((int)instrument) || data == "") return;
            if (UsesEx) Callback(clientId, "OnNewDataEx", channel => channel.OnNewDataEx(data, instrumentType));
            else Callback(clientId, "OnNewData", channel => channel.OnNewData(data, instrument));
        }

        public void ClearSession(GsiInstruments instrument)
        {
            Log("ClearSession", instrument);
            session = "";
        }
    }
}
