using System.ServiceModel;

namespace KactusDiscovery
{
	/// <summary>
	/// Opens a client channel of contract T to the service named valueB on the server valueA
	/// (host and port), over net.tcp.
	/// </summary>
	public class ServiceWrapper<T>
	{
		public T Channel { get; private set; }

		public ServiceWrapper(string valueA, string valueB)
		{
			Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), "net.tcp://" + valueA + "/" + valueB).CreateChannel();
		}
	}
}
