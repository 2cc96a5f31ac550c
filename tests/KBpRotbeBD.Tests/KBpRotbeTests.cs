using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using AppServer;
using Xunit;

namespace KBpRotbeBD.Tests
{
	// Each test joins new KBpRotbe() -> Set_Appserver -> ProgramLogin to the stand-in server in
	// stubs/AppServer, as the client program does. The stand-in's database is shared by all tests.
	public class KBpRotbeTests : IDisposable
	{
		const string Service = "KBpRotbeWCF";
		readonly string server = FreeServer();
		readonly ServiceHost host;

		public KBpRotbeTests() { host = AppServerService.Open(server, Service, 0); }

		public void Dispose() { host.Abort(); }

		static string FreeServer()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return "localhost:" + port;
		}

		[Fact]
		public void ProgramLogin_AnswersTheUserOrTheError()
		{
			IKBpRotbe bridge = new KBpRotbe();
			bridge.Set_Appserver(server, Service);
			object user;
			string error;
			Assert.Equal(0, bridge.ProgramLogin(new object[] { "ADMIN", "admin123" }, out user, out error));
			Assert.Equal(new object[] { "ADMIN", "A" }, (object[])user);
			Assert.NotEqual(0, bridge.ProgramLogin(new object[] { "ADMIN", "wrong" }, out user, out error));
			Assert.Equal("Usuario o clave incorrectos", error);
		}
	}
}
