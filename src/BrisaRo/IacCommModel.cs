/*
 * Holds one shared model that links a desktop UI to a local instrument service over named pipes,
 * exposes the instrument's state as properties that raise PropertyChanged, and receives the
 * service's callbacks on the same object. Connecting hosts this object at a client-specific pipe
 * address, builds a channel factory aimed at the server pipe, then registers and reads connection
 * state, serial number and version. The disconnect, request-data and clear-session commands each
 * create a short-lived channel from that factory, make one call, and close it through
 * CloseChannel_CS, showing any exception in a message box. Connect has to run first, because only
 * it creates the factory those commands use.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace BrisaRo
{
/// <summary>
/// ---------------------------------------------------------------------------
/// Inter-Application Communication Model (IacCommModel) - in C# Version
/// ---------------------------------------------------------------------------
/// </summary>
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class IacCommModel : GrasonStadler.PublicInterface.IInstrumentPublicInterfaceCallbacks, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Lazy builds the one instance on the first read of getSingletonInstance, and the private
        /// constructor blocks any other instance; hosting this same object in ServiceHost is what
        /// the Single instance mode above requires.
        /// </summary>
        static readonly Lazy<IacCommModel> theSingletonIacCommModelInstance = new Lazy<IacCommModel>(() => { return new IacCommModel(); });

        private string iacCommModelVersion;
        private string xmlDataString;
        private System.ServiceModel.NetNamedPipeBinding binding;
        private ChannelFactory<GrasonStadler.PublicInterface.IInstrumentPublicInterfaceService> factory;
        private ServiceHost clientHost;
        private Guid clientId;
        private bool connectedState;
        private string serialNumber;
        private Version instrumentVersion;
        private GrasonStadler.PublicInterface.GsiInstruments instrumentGSIEnum;
        /// <summary>
        /// Counts calls to TestCallReturnAndPass_ICModel_CS only; nothing else reads or resets it.
        /// </summary>
        private int numIacCommModelCalls;
        
        // Constructor
        private IacCommModel()
        {
            iacCommModelVersion = "1.2.1";
            // do setup the initial default pick for Instrument GSI Enum
            instrumentGSIEnum = GrasonStadler.PublicInterface.GsiInstrumentConstants.ToGsiInstrumentEnum(1);
            // Starts empty rather than null so XmlDataStringLength_propCS can return 0 before any
            // data arrives.
            xmlDataString = "";
            // A parameterless Version is 0.0, so InstrumentVersionAsString_propCS shows "0.0"
            // until the service supplies a version.
            instrumentVersion = new Version();
            numIacCommModelCalls = 0;
        }


public static IacCommModel getSingletonInstance
        {
            get { return theSingletonIacCommModelInstance.Value; }
        }

        public string ClientGUID_propCS
            {
            get { return clientId.ToString(); }
        }
        public string IacCommModelVersion_propCS
        {
            get { return iacCommModelVersion; }
            // Each setter raises PropertyChanged with its property's name as a literal string, so
            // renaming a property also means changing that string.
            set { iacCommModelVersion = value; OnPropertyChanged("IacCommModelVersion_propCS"); }
        }
        public bool ConnectedState_propCS
        {
            get { return connectedState; }
            set { connectedState = value; OnPropertyChanged("ConnectedState_propCS"); }
        }
        public GrasonStadler.PublicInterface.GsiInstruments InstrumentGSIEnum_propCS
        {
            get { return instrumentGSIEnum; }
            set { instrumentGSIEnum = value; OnPropertyChanged("InstrumentGSIEnum_propCS"); }
        }
        public string GetInstrumentGSIEnumAsString_propCS
        {
            get {
                // Computed on every read; no change notification is raised under this name, only
                // under InstrumentGSIEnum_propCS.
                return InstrumentGSIEnum_propCS.ToString();
                }
        }
        public string SerialNumber_propCS
        {
            get { return serialNumber; }
            set { serialNumber = value; OnPropertyChanged("SerialNumber_propCS"); }
        }
        public Version InstrumentVersion_propCS
        {
            get { return instrumentVersion; }
            set { instrumentVersion = value; OnPropertyChanged("InstrumentVersion_propCS"); }
        }
        public string InstrumentVersionAsString_propCS
        {
            get {
                return instrumentVersion.ToString();
                }
        }
        public string XmlDataString_propCS
        {
            get { return xmlDataString; }
            set { xmlDataString = value; OnPropertyChanged("XmlDataString_propCS"); }
        }
        public int XmlDataStringLength_propCS
        { 
            // Computed from the field on each read; setting XmlDataString_propCS notifies only
            // under that name.
            get { return xmlDataString.Length; }
        }
        public string XmlDataStringLengthAsString_CS
        {
            get {
                return XmlDataStringLength_propCS.ToString();
                }
        }

        // HW and ML commands for the CommModel
        public void OnConnectCommandExecute_CS()
        {
            // A fresh GUID on each connect gives the callback pipe a unique address, for example
            // ".../Client_" followed by that GUID, and the same value is passed to Register and
            // Unregister.
            clientId = Guid.NewGuid();
            clientHost = new System.ServiceModel.ServiceHost(this);

            // One binding object serves both the callback host and the factory, so both directions
            // share these large buffer and reader quota limits for big XML payloads.
            binding = new System.ServiceModel.NetNamedPipeBinding
            {
                MaxBufferSize = 0x27100000,
                MaxBufferPoolSize = 0x1F400000,
                MaxReceivedMessageSize = 0x27100000,
                ReaderQuotas =
                {
                    MaxStringContentLength = 0x27100000,
                    MaxArrayLength = 2000001,
                    MaxBytesPerRead = 2000001,
                    MaxNameTableCharCount = 2000001
                }
            };

            clientHost.AddServiceEndpoint(
                typeof(GrasonStadler.PublicInterface.IInstrumentPublicInterfaceCallbacks),
                binding,
                "net.pipe://localhost/InstrumentInterfaceService/Client_" + clientId);

            // The host is opened before Register_CS so the callback endpoint is already listening
            // when the server is told about this client.
            clientHost.Open();

            factory = new ChannelFactory<GrasonStadler.PublicInterface.IInstrumentPublicInterfaceService>(
                binding,
                new EndpointAddress("net.pipe://localhost/InstrumentInterfaceService/Server"));

            // Register_CS sets ConnectedState_propCS, which CanConnectExecute_CS and
            // CanCommandsExecute_CS read to enable the other commands.
            Register_CS(clientId);
        }

        public void OnDisconnectCommandExecute_CS()
        {
            // Needs a prior connect, because the factory is created only in
            // OnConnectCommandExecute_CS.
            GrasonStadler.PublicInterface.IInstrumentPublicInterfaceService channel = factory.CreateChannel();

            try
            {
                channel.Unregister(clientId);
            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(exc.ToString());
            }
            finally
            {
                CloseChannel_CS((System.ServiceModel.ICommunicationObject)channel);
            }

            // The callback host is closed only after unregistering, while the server can still
            // reach it.
            clientHost.Close();

            // Set to false even when Unregister threw, because that exception is caught above.
            ConnectedState_propCS = false;
        }

        public void OnRequestDataCommandExecute_CS()
        {
            // Clearing first means the property afterwards holds only what OnNewData or
            // OnNewDataEx writes; RequestData itself returns nothing that is stored.
            XmlDataString_propCS = "";

            GrasonStadler.PublicInterface.IInstrumentPublicInterfaceService channel = factory.CreateChannel();

            try
            {
                channel.RequestData(clientId, instrumentGSIEnum);
            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(exc.ToString());
            }
            finally
            {
                CloseChannel_CS((System.ServiceModel.ICommunicationObject)channel);
            }
        }

        public void OnClearSessionCommandExecute_CS()
        {
            GrasonStadler.PublicInterface.IInstrumentPublicInterfaceService channel = factory.CreateChannel();

            try
            {
                // Unlike RequestData, this call passes the instrument selection and no client ID.
                channel.ClearSession(instrumentGSIEnum);
            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(exc.ToString());
            }
            finally
            {
                CloseChannel_CS((System.ServiceModel.ICommunicationObject)channel);
            }
        }

 // From Combo Box 
public void InstrumentGSIEnumSelect_CS(int instrumentGSITypeNum)
        {
            // The selection made here is what Register_CS, RequestData and ClearSession later send
            // to the service.
            InstrumentGSIEnum_propCS = GrasonStadler.PublicInterface.GsiInstrumentConstants.ToGsiInstrumentEnum(instrumentGSITypeNum);
        }

        public void OnClearCommandExecute_CS()
        {
            XmlDataString_propCS = "";
        }

        public bool CanConnectExecute_CS()
        {
            // Exact complement of CanCommandsExecute_CS: with no factory, Connect is enabled and
            // the commands are not; after a connect where IsConnected returned false, Connect is
            // enabled again.
            return factory == null || !ConnectedState_propCS;
        }

        public bool CanCommandsExecute_CS()
        {
            return factory != null && ConnectedState_propCS;
        }

        // Helper function to return a String of the GsiInstrmentEnum (as Int)
        public string GetInstrumentGsiEnumAsString_CS(int instrumentGSITypeNum)
        {
            // Numbers up to 6 are converted and named; 7 or more give an empty string.
            if (instrumentGSITypeNum <= 6)
            {
                return GrasonStadler.PublicInterface.GsiInstrumentConstants.ToGsiInstrumentEnum(instrumentGSITypeNum).ToString();
            }
            else
            {
                return "";
            }
        }
        public string TestCallReturnAndPass_ICModel_CS(ref int value, ref string thePassedString)
        {
            numIacCommModelCalls++;
            // The ref string is changed for the caller too: "abc" on the first call becomes "abc
            // as modified by Iac [x1]", and the method returns "Result: abc as modified by Iac
            // [x1]".
            thePassedString += " as modified by Iac [x" + numIacCommModelCalls.ToString() + "]";
            string theReturnString = "Result: " + thePassedString;

            // pop up a messageBox on the first odd-numbered test calls
            if ((numIacCommModelCalls % 2 == 1)  && (numIacCommModelCalls < 5 ))
                {
                // Shown only on calls 1 and 3, where the count is odd and below 5.
                System.Windows.Forms.MessageBox.Show("TEST HOLD");
                }
            // Hands the updated call count back through the ref parameter, so the first call sets
            // value to 1.
            value = numIacCommModelCalls;
            return theReturnString;
        }

        // Private functions
        private void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private void Register_CS(Guid client)
        {
            GrasonStadler.PublicInterface.IInstrumentPublicInterfaceService channel = factory.CreateChannel();

            try
            {
                // Register runs first; if it throws, the three queries are skipped and the
                // properties keep their earlier values.
                channel.Register(client, instrumentGSIEnum);
                ConnectedState_propCS = channel.IsConnected(instrumentGSIEnum);
                SerialNumber_propCS = channel.GetSerialNumber(instrumentGSIEnum);
                InstrumentVersion_propCS = channel.GetinstrumentVersion(instrumentGSIEnum);
            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(exc.ToString());
            }
            finally
            {
                CloseChannel_CS((System.ServiceModel.ICommunicationObject)channel);
            }
        }

        private static void CloseChannel_CS(System.ServiceModel.ICommunicationObject channel)
        {
            try
            {
                // Close attempts a graceful shutdown; the Abort in finally always runs, so a
                // channel that failed to close is still torn down.
                channel.Close();
            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(exc.ToString());
            }
            finally
            {
                channel.Abort();
            }
        }

        // Interface GrasonStadler.PublicInterface.IInstrumentPublicInterfaceCallbacks members
        public void OnNewData(string xmlData, GrasonStadler.PublicInterface.GsiInstruments instrumentGSIEnum)
        {
            // The instrument argument is ignored, so data for any instrument replaces the stored
            // string.
            XmlDataString_propCS = xmlData;
        }

        public void OnDeviceConnected(string serialNumber, GrasonStadler.PublicInterface.GsiInstruments instrumentGSIEnum)
        {
            // This parameter hides the field of the same name, so these calls use the instrument
            // reported by the callback, and the property setter copies it into the field.
            InstrumentGSIEnum_propCS = instrumentGSIEnum;
            GrasonStadler.PublicInterface.IInstrumentPublicInterfaceService channel = factory.CreateChannel();
 
            try
            {
                ConnectedState_propCS = channel.IsConnected(instrumentGSIEnum);
                SerialNumber_propCS = channel.GetSerialNumber(instrumentGSIEnum);
                InstrumentVersion_propCS = channel.GetinstrumentVersion(instrumentGSIEnum);
                }
            catch (Exception exc)
                {
                System.Windows.Forms.MessageBox.Show(exc.ToString());
                }
            finally
                {
                CloseChannel_CS((System.ServiceModel.ICommunicationObject)channel);
                }
        // Makes WPF re-query every command's CanExecute so the buttons follow the new
        // ConnectedState_propCS.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        // re-eval the button enables of the GUI control 
        }

        public void OnDeviceDisconnected(GrasonStadler.PublicInterface.GsiInstruments instrumentGSIEnum)
        {
            // Only the flag changes; the callback host and the factory stay as they were.
            ConnectedState_propCS = false;
        }

        // included OnNewDataEx, OnDeviceConnectedEx, OnDeviceDisconnectedEx functions
        public void OnNewDataEx(string xmlData, int instrumentGSIType)
        {
            XmlDataString_propCS = xmlData;
        }

        public void OnDeviceConnectedEx(string sn, int instrumentGSITypeNum)
        {
            // Check LE boundary
            if (instrumentGSITypeNum < 4)
                {
                // And pass through as before
                OnDeviceConnected(sn, GrasonStadler.PublicInterface.GsiInstrumentConstants.ToGsiInstrumentEnum(instrumentGSITypeNum));
                }
            else
            {
                // otherwise setup for the Ex calls to GetsN, etc.
                InstrumentGSIEnum_propCS = GrasonStadler.PublicInterface.GsiInstrumentConstants.ToGsiInstrumentEnum(instrumentGSITypeNum);
                // Instrument numbers 4 and above take this branch and use the Ex calls with an
                // int; for example, 2 goes through OnDeviceConnected, while 5 reaches here.
                GrasonStadler.PublicInterface.IInstrumentPublicInterfaceService channel = factory.CreateChannel();
 
                try
                {
                    // Here instrumentGSIEnum is the field, which the property setter just above
                    // has set from instrumentGSITypeNum.
                    ConnectedState_propCS = channel.IsConnectedEx((int)instrumentGSIEnum);
                    SerialNumber_propCS = channel.GetSerialNumberEx((int)instrumentGSIEnum);
                    InstrumentVersion_propCS = channel.GetinstrumentVersionEx((int)instrumentGSIEnum);
                    }
                catch (Exception exc)
                    {
                    System.Windows.Forms.MessageBox.Show(exc.ToString());
                    }
                finally
                    {
                    CloseChannel_CS((System.ServiceModel.ICommunicationObject)channel);
                    }
                // Only this branch calls it directly; the other branch gets the same requery from
                // inside OnDeviceConnected.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                // re-eval the button enables of the GUI control 
                }
        }

        public void OnDeviceDisconnectedEx(int instrumentGSIType)
        {
            // As in OnDeviceDisconnected, the instrument number is ignored and only the connected
            // flag is cleared.
            ConnectedState_propCS = false;
        }

        // This is the last thing the server does.  The client is responsible for closing
        // its channel to the service and unregistering in this event. 
        public void OnServerShuttingDown()
        {
        }

    }
}
