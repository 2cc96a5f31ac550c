/*
 * Runs the KBpRotbe bridge end to end against AppServerService, hosted in-process for each test
 * instance on a loopback port that FreeServer picks. Login builds a bridge, points it at the host
 * and logs it in. Packet and Text convert between strings and byte packets of tab-separated values
 * in newline-separated rows. Records reads a whole table through AS_GetRecords. The assertions pin
 * how values cross the bridge: server faults surface as COMException carrying the fault's text, a
 * null AS_ApplyUpdates result comes back as DBNull.Value, and sessions the server drops for
 * idleness are retried or reported.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using AppServer;
using Midas;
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

		/// <summary>
		/// An idleSeconds of 0 turns off the server's idle check, so sessions in these tests never
		/// expire.
		/// </summary>
		public KBpRotbeTests() { host = AppServerService.Open(server, Service, 0); }

		public void Dispose() { host.Abort(); }

		static string FreeServer()
		{
			// Port 0 lets the OS choose a free port, and the listener stops at once so the service
			// host can bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return "localhost:" + port;
		}

		KBpRotbe Login(string at = null)
		{
			var bridge = new KBpRotbe();
			bridge.Set_Appserver(at ?? server, Service);
			object user;
			string error;
			// The result and error are ignored, so a failed login only shows up later, when the
			// server's login check refuses a call.
			bridge.ProgramLogin(new object[] { "ADMIN", "admin123" }, out user, out error);
			return bridge;
		}

		static byte[] Packet(string text) { return Encoding.UTF8.GetBytes(text); }

		static string Text(object packet) { return Encoding.UTF8.GetString((byte[])packet); }

		static string Records(IAppServer bridge, string provider)
		{
			int recsOut;
			object parameters = DBNull.Value, ownerData = null;
			return Text(bridge.AS_GetRecords(provider, -1, out recsOut, 0, "", ref parameters, ref ownerData));
		}

		[Fact]
		public void ProgramLogin_AnswersTheUserOrTheError()
		{
			IKBpRotbe bridge = new KBpRotbe();
			bridge.Set_Appserver(server, Service);
			object user;
			string error;
			Assert.Equal(0, bridge.ProgramLogin(new object[] { "ADMIN", "admin123" }, out user, out error));
			// The login answer is the CODIGO and TIPO of the matching USUARIOS row.
			Assert.Equal(new object[] { "ADMIN", "A" }, (object[])user);
			Assert.NotEqual(0, bridge.ProgramLogin(new object[] { "ADMIN", "wrong" }, out user, out error));
			Assert.Equal("Usuario o clave incorrectos", error);
		}

		[Fact]
		public void AS_GetProviderNames_NamesTheTables()
		{
			Assert.Equal("USUARIOS\nPROGRAMAS\nSALIDAS\nRMT\nCLIENTES", Text(Login().AS_GetProviderNames()));
		}

		[Fact]
		public void AS_GetRecords_LimitsRowsAndRunsTheCommandWithAScalarParam()
		{
			IAppServer bridge = Login();
			int recsOut;
			object parameters = DBNull.Value, ownerData = null;
			// CommandText is null here, yet the result matches the server's whole-table branch,
			// which it takes only for an empty CommandText. Count 2 caps the rows, so RecsOut is
			// 2.
			Assert.Equal("C1\tComercial Andina\nC2\tTextiles del Valle", Text(bridge.AS_GetRecords("CLIENTES", 2, out recsOut, 0, null, ref parameters, ref ownerData)));
			Assert.Equal(2, recsOut);
			parameters = "C3";
			// The scalar "C3" reaches the server as @p1, and afterwards parameters holds "", as
			// the next assertion checks.
			Assert.Equal("Agro Sur", Text(bridge.AS_GetRecords("CLIENTES", -1, out recsOut, 0, "SELECT NOMBRE FROM CLIENTES WHERE CODIGO = @p1", ref parameters, ref ownerData)));
			Assert.Equal("", parameters);
		}

		[Fact]
		public void AS_ApplyUpdates_InsertsTheDeltaAndReturnsFailedRows()
		{
			IAppServer bridge = Login();
			int errors;
			object ownerData = null;
			// The server returns null when no row fails, and the bridge hands that back as
			// DBNull.Value. "A1" now exists, so the next delta with the same key is expected to
			// fail.
			Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates("CLIENTES", Packet("A1\tUno\nA2\tDos"), -1, out errors, ref ownerData));
			Assert.Contains("A2\tDos", Records(bridge, "CLIENTES"));
			// A failed row comes back as its values plus the SQLite message in one extra column,
			// which is why a tab follows "Otro".
			Assert.StartsWith("A1\tOtro\t", Text(bridge.AS_ApplyUpdates("CLIENTES", Packet("A1\tOtro"), -1, out errors, ref ownerData)));
			Assert.Equal(1, errors);
		}

		[Fact]
		public void AS_DataRequest_AnswersTheQueryInData()
		{
			// Data[0] is the SQL and the remaining items are its @p parameters. The server answers
			// the first column of the first row.
			Assert.Equal("Textiles del Valle", Login().AS_DataRequest("CLIENTES", new object[] { "SELECT NOMBRE FROM CLIENTES WHERE CODIGO = @p1", "C2" }));
		}

		[Fact]
		public void AS_GetParams_NamesTheColumns()
		{
			object ownerData = null;
			Assert.Equal("CODIGO\tNOMBRE", Text(Login().AS_GetParams("CLIENTES", ref ownerData)));
		}

		[Fact]
		public void AS_RowRequest_AnswersTheRowOfTheKey()
		{
			object ownerData = null;
			// The packet's first value is matched against the table's first column, here CODIGO.
			Assert.Equal("C2\tTextiles del Valle", Text(Login().AS_RowRequest("CLIENTES", Packet("C2"), 0, ref ownerData)));
		}

		[Fact]
		public void AS_Execute_CountsTheChangedRows()
		{
			IAppServer bridge = Login();
			object parameters = "Ejecutado", ownerData = null;
			bridge.AS_Execute("CLIENTES", "INSERT INTO CLIENTES VALUES ('E1', @p1)", ref parameters, ref ownerData);
			// The server stores the ExecuteNonQuery count in OwnerData, so one inserted row gives
			// 1.
			Assert.Equal(1, ownerData);
			Assert.Contains("E1\tEjecutado", Records(bridge, "CLIENTES"));
		}

		[Fact]
		public void Generic_CarriesUserAssignedCompanyAndItems()
		{
			KBpRotbe bridge = Login();
			bridge.AsignaEmpresa(new object[] { "EMP01" });
			object output;
			Assert.Equal(0, bridge.Generic(new object[] { "x", 2 }, out output));
			Assert.Equal(new object[] { "ADMIN", "EMP01", "x", 2 }, (object[])output);
		}

		[Fact]
		public void BuscarFechaServidor_AnswersTheServerClock()
		{
			Assert.InRange(Login().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
		}

		[Fact]
		public void ActualizarSalidas_RecordsTheExit()
		{
			KBpRotbe bridge = Login();
			bridge.ActualizarSalidas("SAL01");
			Assert.Contains("ADMIN\tSAL01\t", Records(bridge, "SALIDAS"));
		}

		[Fact]
		public void BuscarPathProgramaArreglo_AnswersEachProgramsPath()
		{
			object paths;
			Login().BuscarPathProgramaArreglo(new object[] { "NOM001", "NADA" }, "/empresa 1", "A", "ADMIN", out paths);
			// NADA has no PROGRAMAS row, so its path is "". A path that is found gets a space and
			// pStParams appended.
			Assert.Equal(new object[] { @"C:\Kactus\Nomina.exe /empresa 1", "" }, (object[])paths);
		}

		[Fact]
		public void GenerarRMT_StoresTheRowUnderANewId()
		{
			KBpRotbe bridge = Login();
			int id = bridge.GenerarRMT(new object[] { "R", 7 });
			// DATOS stores the items joined by a tab, so that single value reads in the packet as
			// two columns, R and 7, after the id and user.
			Assert.Contains(id + "\tADMIN\tR\t7", Records(bridge, "RMT"));
		}

		[Fact]
		public void EjecutarSQL_AnswersRowsOrTheError()
		{
			KBpRotbe bridge = Login();
			object rows;
			string error;
			Assert.Equal(0, bridge.EjecutarSQL(new object[] { "SELECT CODIGO, NULL FROM CLIENTES WHERE CODIGO = @p1", "C3" }, out rows, out error));
			// The SQL NULL comes back as null inside the row, and each row is its own object[]
			// within the outer array.
			Assert.Equal(new object[] { new object[] { "C3", null } }, (object[])rows);
			Assert.Equal(1, bridge.EjecutarSQL(new object[] { "SELEC 1" }, out rows, out error));
			Assert.Contains("syntax error", error);
		}

		[Fact]
		public void Dispose_ClosesTheChannel()
		{
			KBpRotbe bridge = Login();
			bridge.Dispose();
			Assert.Throws<COMException>(() => bridge.BuscarFechaServidor());
		}

		[Fact]
		public void ServerFaults_ReachTheCallerAsComExceptions()
		{
			object ownerData = null;
			Assert.Equal("Proveedor desconocido: NADA", Assert.Throws<COMException>(() => Login().AS_GetParams("NADA", ref ownerData)).Message);
			var bridge = new KBpRotbe();
			bridge.Set_Appserver(server, Service);
			// This bridge never called ProgramLogin, so the server's Check refuses the call with
			// this fault text.
			Assert.Equal("La sesión no ha iniciado con ProgramLogin", Assert.Throws<COMException>(() => bridge.BuscarFechaServidor()).Message);
		}

		[Fact]
		public void DroppedSession_IsRetriedAfterLoggingInAgainOrReported()
		{
			string idleServer = FreeServer();
			// With a 1-second idle limit, the 1500 ms sleep below puts every session past it, so
			// each bridge's first call finds its session aborted by the server.
			ServiceHost idleHost = AppServerService.Open(idleServer, Service, 1);
			try
			{
				KBpRotbe records = Login(idleServer), updates = Login(idleServer), sql = Login(idleServer), date = Login(idleServer), login = Login(idleServer);
				Thread.Sleep(1500);
				// A read is expected to succeed, because the bridge logs in again and repeats it.
				Assert.Contains("C3\tAgro Sur", Records(records, "CLIENTES"));
				int errors;
				object ownerData = null, rows, user;
				string error;
				// Mono reports the dropped session as a timeout: a write is then reported, not sent again,
				// and the next call runs once on the new session.
				Assert.Contains("ingrese nuevamente", Assert.Throws<COMException>(() => updates.AS_ApplyUpdates("CLIENTES", Packet("D1\tReconectado"), -1, out errors, ref ownerData)).Message);
				// This insert succeeds with no duplicate-key failure. If the first attempt had
				// been sent again on the new session, D1 would already exist and this insert would
				// fail.
				Assert.Equal(DBNull.Value, updates.AS_ApplyUpdates("CLIENTES", Packet("D1\tReconectado"), -1, out errors, ref ownerData));
				Assert.Contains("ingrese nuevamente", Assert.Throws<COMException>(() => sql.EjecutarSQL(new object[] { "SELECT 1" }, out rows, out error)).Message);
				Assert.Equal(0, sql.EjecutarSQL(new object[] { "SELECT NOMBRE FROM CLIENTES WHERE CODIGO = 'D1'" }, out rows, out error));
				Assert.Equal(new object[] { new object[] { "Reconectado" } }, (object[])rows);
				// ProgramLogin also runs the server's idle check, so a login on an idled session
				// returns nonzero instead of throwing.
				Assert.NotEqual(0, login.ProgramLogin(new object[] { "ADMIN", "admin123" }, out user, out error));
				Assert.Contains("ingrese nuevamente", Assert.Throws<COMException>(() => date.BuscarFechaServidor()).Message);
			}
			finally
			{
				idleHost.Abort();
			}
		}

		[Fact]
		public void DataRequestAndGeneric_SendDBNullAsEmptyAndRejectScalars()
		{
			KBpRotbe bridge = Login();
			// DBNull.Value for Data reaches the server as a first item "", which AS_DataRequest
			// answers with null before running any query.
			Assert.Null(bridge.AS_DataRequest("CLIENTES", DBNull.Value));
			object output;
			bridge.Generic(DBNull.Value, out output);
			// The same empty item follows the user and company. Company is null because this
			// session never called AsignaEmpresa.
			Assert.Equal(new object[] { "ADMIN", null, "" }, (object[])output);
			// A scalar other than DBNull is expected to fail with InvalidCastException rather than
			// reach the server as a fault.
			Assert.Throws<InvalidCastException>(() => bridge.AS_DataRequest("CLIENTES", "x"));
			Assert.Throws<InvalidCastException>(() => bridge.Generic("x", out output));
		}
	}
}
