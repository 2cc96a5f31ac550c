using System.ServiceModel;

namespace KactusDiscovery
{
	/// <summary>
	/// Opens a client channel of contract T to the service named service on server (host and
	/// port), over net.tcp.
	/// </summary>
	public class ServiceWrapper<T>
	{
		public T Channel { get; private set; }

		public ServiceWrapper(string server, string service)
		{
			Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), "net.tcp://" + server + "/" + service).CreateChannel();
		}
	}
}
