// Does the Midas client program's part: creates KBpRotbe, as the client does by its ProgId, and
// calls it through its interfaces.
// Usage: Client.exe server service user password provider
using System;
using System.Text;
using KBpRotbeBD;
using Midas;

class Program
{
	static int Main(string[] args)
	{
		var bridge = new KBpRotbe();
		IKBpRotbe kactus = bridge;
		IAppServer appServer = bridge;

		kactus.Set_Appserver(args[0], args[1]);
		object user;
		string error;
		if (kactus.ProgramLogin(new object[] { args[2], args[3] }, out user, out error) != 0)
		{
			Console.WriteLine(error);
			return 1;
		}

		Console.WriteLine(Encoding.UTF8.GetString((byte[])appServer.AS_GetProviderNames()));
		int recsOut;
		object parameters = DBNull.Value, ownerData = null;
		Console.WriteLine(Encoding.UTF8.GetString((byte[])appServer.AS_GetRecords(args[4], -1, out recsOut, 0, "", ref parameters, ref ownerData)));
		Console.WriteLine(kactus.BuscarFechaServidor());
		bridge.Dispose();
		return 0;
	}
}
