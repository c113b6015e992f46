// Stand-in for the System.ServiceModel (WCF) members that BrisaRo.IacCommModel calls, since Mono's
// WCF can't carry a call over net.pipe. Each net.pipe address is an OS named pipe: a call on a
// channel crosses it to the process that opened that address, runs there on the hosted object on a
// thread of its own, so calls in both directions may overlap, and its return value or exception
// comes back. A call to an address that nobody has opened fails at once.
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml;

namespace System.ServiceModel
{
    public enum InstanceContextMode { Single }

    public enum ConcurrencyMode { Reentrant }

    // The only modes there are here, and what ServiceHost does: one hosted object, overlapping calls.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        public InstanceContextMode InstanceContextMode { get; set; }
        public ConcurrencyMode ConcurrencyMode { get; set; }
    }

    public interface ICommunicationObject
    {
        void Close();
        void Abort();
    }

    public class NetNamedPipeBinding
    {
        readonly XmlDictionaryReaderQuotas readerQuotas = new XmlDictionaryReaderQuotas();

        public int MaxBufferSize { get; set; }
        public long MaxBufferPoolSize { get; set; }
        public long MaxReceivedMessageSize { get; set; }
        public XmlDictionaryReaderQuotas ReaderQuotas { get { return readerQuotas; } }
    }

    public class EndpointAddress
    {
        internal readonly string Address;

        public EndpointAddress(string uri)
        {
            Address = uri;
        }
    }

    public class ServiceHost
    {
        readonly object singletonInstance;
        readonly Dictionary<string, Type> endpoints = new Dictionary<string, Type>();
        volatile bool closed;

        public ServiceHost(object singletonInstance)
        {
            this.singletonInstance = singletonInstance;
        }

        public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
        {
            endpoints.Add(PipeWire.PipeName(address), implementedContract);
        }

        // Each address listens from here on, so a caller told of it can reach it at once.
        public void Open()
        {
            foreach (KeyValuePair<string, Type> endpoint in endpoints)
            {
                NamedPipeServerStream first = Listen(endpoint.Key);
                new Thread(() => Accept(first, endpoint.Key, endpoint.Value)) { IsBackground = true }.Start();
            }
        }

        // Wakes each listener with a connection of its own, which it drops as it ends.
        public void Close()
        {
            closed = true;
            foreach (string pipeName in endpoints.Keys)
            {
                using (NamedPipeClientStream wake = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    wake.Connect();
                }
            }
        }

        static NamedPipeServerStream Listen(string pipeName)
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        void Accept(NamedPipeServerStream pipe, string pipeName, Type contract)
        {
            while (true)
            {
                pipe.WaitForConnection();
                if (closed)
                {
                    pipe.Dispose();
                    return;
                }
                NamedPipeServerStream connected = pipe;
                new Thread(() => Serve(connected, contract)) { IsBackground = true }.Start();
                pipe = Listen(pipeName);
            }
        }

        // Runs each call that arrives on the connection on the hosted object and sends back its
        // return value or its exception.
        void Serve(NamedPipeServerStream pipe, Type contract)
        {
            using (pipe)
            {
                try
                {
                    object[] call;
                    while ((call = (object[])PipeWire.Receive(pipe)) != null)
                    {
                        object reply;
                        try
                        {
                            reply = contract.GetMethod((string)call[0]).Invoke(singletonInstance, (object[])call[1]);
                        }
                        catch (TargetInvocationException e)
                        {
                            reply = e.InnerException;
                        }
                        catch (Exception e)
                        {
                            reply = e;
                        }
                        PipeWire.Send(pipe, new object[] { reply });
                    }
                }
                catch (IOException)
                {
                    // The caller went away mid-call: only this connection ends.
                }
            }
        }
    }

    public class ChannelFactory<TChannel>
    {
        readonly EndpointAddress remoteAddress;

        public ChannelFactory(NetNamedPipeBinding binding, EndpointAddress remoteAddress)
        {
            this.remoteAddress = remoteAddress;
        }

        public TChannel CreateChannel()
        {
            return (TChannel)new PipeChannel(typeof(TChannel), remoteAddress.Address).GetTransparentProxy();
        }
    }

    // A channel of the contract, which is also an ICommunicationObject. Its calls share one
    // connection to the address, made at the first call; Close and Abort drop it.
    class PipeChannel : RealProxy, IRemotingTypeInfo
    {
        readonly string address;
        NamedPipeClientStream pipe;

        public PipeChannel(Type contract, string address) : base(contract)
        {
            this.address = address;
        }

        public string TypeName
        {
            get { return GetProxiedType().FullName; }
            set { }
        }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType == typeof(ICommunicationObject) || fromType.IsAssignableFrom(GetProxiedType());
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            try
            {
                if (call.MethodBase.DeclaringType == typeof(ICommunicationObject))
                {
                    if (pipe != null) pipe.Dispose();
                    pipe = null;
                    return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
                }
                if (pipe == null)
                {
                    pipe = new NamedPipeClientStream(".", PipeWire.PipeName(address), PipeDirection.InOut);
                    try
                    {
                        pipe.Connect(0);
                    }
                    catch (TimeoutException)
                    {
                        pipe = null;
                        throw new IOException("There was no endpoint listening at " + address + ".");
                    }
                }
                PipeWire.Send(pipe, new object[] { call.MethodName, call.Args });
                object[] reply = (object[])PipeWire.Receive(pipe);
                if (reply == null) throw new EndOfStreamException("The endpoint at " + address + " closed the connection.");
                if (reply[0] is Exception) return new ReturnMessage((Exception)reply[0], call);
                return new ReturnMessage(reply[0], null, 0, call.LogicalCallContext, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e, call);
            }
        }
    }

    static class PipeWire
    {
        // The OS pipe that stands for a net.pipe address.
        internal static string PipeName(string address)
        {
            return "net.pipe" + new Uri(address).AbsolutePath.Replace('/', '_');
        }

        // A message is its length, then the object in binary serialization.
        internal static void Send(Stream pipe, object message)
        {
            MemoryStream buffer = new MemoryStream();
            new BinaryFormatter().Serialize(buffer, message);
            pipe.Write(BitConverter.GetBytes((int)buffer.Length), 0, 4);
            buffer.WriteTo(pipe);
            pipe.Flush();
        }

        // Null when the other side has closed the connection.
        internal static object Receive(Stream pipe)
        {
            byte[] length = new byte[4];
            if (pipe.Read(length, 0, 1) == 0) return null;
            ReadExactly(pipe, length, 1);
            byte[] message = new byte[BitConverter.ToInt32(length, 0)];
            ReadExactly(pipe, message, 0);
            return new BinaryFormatter().Deserialize(new MemoryStream(message));
        }

        static void ReadExactly(Stream pipe, byte[] bytes, int read)
        {
            for (int n; read < bytes.Length; read += n)
            {
                if ((n = pipe.Read(bytes, read, bytes.Length - read)) == 0) throw new EndOfStreamException();
            }
        }
    }
}
