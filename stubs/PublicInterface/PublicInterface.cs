// Stand-in for the instrument maker's public interface library (namespace
// GrasonStadler.PublicInterface), which can't be had here. It holds only what src/ uses: the
// instrument numbers, the server's service contract and the client's callback contract. The
// instrument names are neutral ones of this stand-in.
using System;

namespace GrasonStadler.PublicInterface
{
    public enum GsiInstruments
    {
        Instrument0 = 0,
        Instrument1 = 1,
        Instrument2 = 2,
        Instrument3 = 3,
        Instrument4 = 4,
        Instrument5 = 5,
        Instrument6 = 6
    }

    public static class GsiInstrumentConstants
    {
        public static GsiInstruments ToGsiInstrumentEnum(int instrumentGsiType)
        {
            return (GsiInstruments)instrumentGsiType;
        }
    }

    // What the instrument server offers at net.pipe://localhost/InstrumentInterfaceService/Server.
    public interface IInstrumentPublicInterfaceService
    {
        void Register(Guid clientId, GsiInstruments instrument);
        void Unregister(Guid clientId);
        bool IsConnected(GsiInstruments instrument);
        string GetSerialNumber(GsiInstruments instrument);
        Version GetinstrumentVersion(GsiInstruments instrument);
        void RequestData(Guid clientId, GsiInstruments instrument);
        void ClearSession(GsiInstruments instrument);
        bool IsConnectedEx(int instrumentGsiType);
        string GetSerialNumberEx(int instrumentGsiType);
        Version GetinstrumentVersionEx(int instrumentGsiType);
    }

    // What the server calls on each registered client, at its Client_<client id> address.
    public interface IInstrumentPublicInterfaceCallbacks
    {
        void OnNewData(string xmlData, GsiInstruments instrument);
        void OnDeviceConnected(string serialNumber, GsiInstruments instrument);
        void OnDeviceDisconnected(GsiInstruments instrument);
        void OnNewDataEx(string xmlData, int instrumentGsiType);
        void OnDeviceConnectedEx(string serialNumber, int instrumentGsiType);
        void OnDeviceDisconnectedEx(int instrumentGsiType);
        void OnServerShuttingDown();
    }
}
