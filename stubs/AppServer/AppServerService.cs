// Stand-in for the application server behind IAppServerService, another program that can't be had
// here. It hosts the contract over net.tcp and answers from one in-memory SQLite database, filled
// from AppServer.sql. Mono can't carry an object[] where the contract types a value object (the
// AS_ results, Delta, Row), so those travel as byte[] packets: UTF-8 text, one line a row, values
// separated by tabs, NULL as empty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;
using KBpRotbeBD.ServiceReference;

namespace AppServer
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
	public class AppServerService : IAppServerService
	{
		static readonly SqliteConnection db = Load();
		static readonly object[] none = new object[0];

		string user;
		object company;
		DateTime last;

		class Host : ServiceHost
		{
			public readonly int IdleSeconds;

			public Host(int idleSeconds) : base(typeof(AppServerService)) { IdleSeconds = idleSeconds; }
		}

		/// <summary>Usage: AppServer.exe server service [idle-seconds]</summary>
		public static void Main(string[] args)
		{
			Open(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 0);
			Console.WriteLine("Listening at net.tcp://" + args[0] + "/" + args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>Hosts the service at net.tcp://server/service. idleSeconds > 0 ends sessions idle longer than that.</summary>
		public static ServiceHost Open(string server, string service, int idleSeconds)
		{
			var host = new Host(idleSeconds);
			host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None), "net.tcp://" + server + "/" + service);
			host.Open();
			return host;
		}

		static SqliteConnection Load()
		{
			var connection = new SqliteConnection("Data Source=:memory:");
			connection.Open();
			using (var command = new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppServer.sql")), connection))
				command.ExecuteNonQuery();
			return connection;
		}

		/// <summary>Aborts a session idle past the host's limit, and refuses one that has not logged in.</summary>
		void Check(bool loginNeeded = true)
		{
			DateTime previous = last;
			last = DateTime.Now;
			int idleSeconds = ((Host)OperationContext.Current.Host).IdleSeconds;
			if (idleSeconds > 0 && previous != default(DateTime) && (last - previous).TotalSeconds > idleSeconds)
			{
				OperationContext.Current.Channel.Abort();
				throw new CommunicationObjectAbortedException("Sesión inactiva");
			}
			if (loginNeeded && user == null)
				throw new FaultException("La sesión no ha iniciado con ProgramLogin");
		}

		static SqliteCommand Command(string sql, IEnumerable<object> args)
		{
			var command = new SqliteCommand(sql, db);
			int i = 0;
			foreach (object arg in args)
				command.Parameters.AddWithValue("@p" + ++i, arg ?? DBNull.Value);
			return command;
		}

		/// <summary>At most max rows (max &lt; 0: all), NULL as null.</summary>
		static List<object[]> Query(string sql, IEnumerable<object> args, int max = -1)
		{
			var rows = new List<object[]>();
			lock (db)
				using (var command = Command(sql, args))
				using (var reader = command.ExecuteReader())
					while (rows.Count != max && reader.Read())
					{
						var row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
					}
			return rows;
		}

		static int Execute(string sql, IEnumerable<object> args)
		{
			lock (db)
				using (var command = Command(sql, args))
					return command.ExecuteNonQuery();
		}

		static byte[] Packet(IEnumerable<object[]> rows)
		{
			return Encoding.UTF8.GetBytes(string.Join("\n", rows.Select(row => string.Join("\t", row.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))))));
		}

		static List<object[]> Rows(object packet)
		{
			return Encoding.UTF8.GetString((byte[])packet).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(line => line.Split('\t').Select(v => v == "" ? null : (object)v).ToArray()).ToList();
		}

		static List<string> Tables()
		{
			return Query("SELECT name FROM sqlite_master WHERE type = 'table'", none).Select(row => (string)row[0]).ToList();
		}

		static string Table(string provider)
		{
			if (!Tables().Contains(provider))
				throw new FaultException("Proveedor desconocido: " + provider);
			return provider;
		}

		static object[] Columns(string table)
		{
			return Query("PRAGMA table_info(" + table + ")", none).Select(column => column[1]).ToArray();
		}

		public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
		{
			Check();
			string table = Table(ProviderName);
			var failed = new List<object[]>();
			foreach (object[] row in Rows(Delta))
			{
				if (MaxErrors >= 0 && failed.Count > MaxErrors)
					break;
				try
				{
					Execute("INSERT INTO " + table + " VALUES (" + string.Join(", ", row.Select((v, i) => "@p" + (i + 1))) + ")", row);
				}
				catch (SqliteException ex)
				{
					failed.Add(row.Concat(new object[] { ex.Message.Replace('\n', ' ') }).ToArray());
				}
			}
			ErrorCount = failed.Count;
			return failed.Count == 0 ? null : Packet(failed);
		}

		public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
		{
			Check();
			string table = Table(ProviderName);
			List<object[]> rows = CommandText == "" ? Query("SELECT * FROM " + table, none, Count) : Query(CommandText, Params, Count);
			RecsOut = rows.Count;
			return Packet(rows);
		}

		public object AS_DataRequest(string ProviderName, object[] Data)
		{
			Check();
			if ((string)Data[0] == "")
				return null;
			List<object[]> rows = Query((string)Data[0], Data.Skip(1), 1);
			return rows.Count == 0 ? null : rows[0][0];
		}

		public object AS_GetProviderNames()
		{
			Check();
			return Packet(Tables().Select(name => new object[] { name }));
		}

		public object AS_GetParams(string ProviderName, ref object OwnerData)
		{
			Check();
			return Packet(new[] { Columns(Table(ProviderName)) });
		}

		public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
		{
			Check();
			string table = Table(ProviderName);
			return Packet(Query("SELECT * FROM " + table + " WHERE " + Columns(table)[0] + " = @p1", Rows(Row)[0].Take(1)));
		}

		public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
		{
			Check();
			OwnerData = Execute(CommandText, Params == null || "".Equals(Params) ? none : new[] { Params });
		}

		public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
		{
			Check(false);
			List<object[]> rows = Query("SELECT CODIGO, TIPO FROM USUARIOS WHERE CODIGO = @p1 AND CLAVE = @p2", pDataIN.Take(2), 1);
			if (rows.Count == 0)
			{
				pDataOUT = none;
				pStError = "Usuario o clave incorrectos";
				return 1;
			}
			user = (string)rows[0][0];
			pDataOUT = rows[0];
			pStError = "";
			return 0;
		}

		public int Generic(object[] pDataIN, out object[] pDataOUT)
		{
			Check();
			pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
			return 0;
		}

		public DateTime BuscarFechaServidor()
		{
			Check();
			return DateTime.Now;
		}

		public void ActualizarSalidas(string pStCodProg)
		{
			Check();
			Execute("INSERT INTO SALIDAS VALUES (@p1, @p2, @p3)", new object[] { user, pStCodProg, DateTime.Now });
		}

		public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
		{
			Check();
			pDataOUT = pArrPrograma.Select(code =>
			{
				List<object[]> rows = Query("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = @p1", new[] { code }, 1);
				return rows.Count == 0 ? "" : rows[0][0] + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams);
			}).ToArray<object>();
		}

		public int GenerarRMT(object[] pDataIN)
		{
			Check();
			lock (db)
			{
				Execute("INSERT INTO RMT (USUARIO, DATOS) VALUES (@p1, @p2)", new object[] { user, string.Join("\t", pDataIN) });
				return (int)(long)Query("SELECT last_insert_rowid()", none)[0][0];
			}
		}

		public void AsignaEmpresa(object[] pDataIN)
		{
			Check();
			company = pDataIN[0];
		}

		public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
		{
			Check();
			try
			{
				pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1)).ToArray<object>();
				pStError = "";
				return 0;
			}
			catch (SqliteException ex)
			{
				pDataOUT = none;
				pStError = ex.Message;
				return 1;
			}
		}
	}
}
