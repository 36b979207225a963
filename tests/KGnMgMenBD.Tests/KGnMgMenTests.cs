/*
 * Runs each test against a new AppServerHost on a free loopback port, and each host has its own
 * in-memory database seeded from seed.sql, so writes in one test never reach another. The
 * constructor starts the host, connects one KGnMgMen and logs it in as ADMIN; Dispose stops the
 * host and closes its connections. Connect gives further clients that are not logged in, and Sql
 * runs statements through EjecutarSQL and asserts they succeed. Errors from the server reach the
 * tests as COMException, as the COM client sees them.
 */
namespace KGnMgMenBD.Tests
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using AppServer;
    using Xunit;

    /// <summary>
    /// Each test starts the stand-in application server on a free port and drives KGnMgMen through
    /// its public members, logged in as ADMIN, as the COM client does.
    /// </summary>
    public class KGnMgMenTests : IDisposable
    {
        private readonly AppServerHost host = new AppServerHost();
        private readonly int port;
        private readonly KGnMgMen server;
        private object ownerData = "owner";

        public KGnMgMenTests()
        {
            // Port 0 lets the operating system pick a free port; the probe is stopped first so
            // that the host can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            host.Start(port);
            server = Connect();
            object loginOut;
            string error;
            // The result goes unchecked here; the tests that need a session rely on the seeded
            // ADMIN/admin123 row.
            server.ProgramLogin(new object[] { "ADMIN", "admin123" }, out loginOut, out error);
        }

        public void Dispose()
        {
            host.Stop();
        }

        private KGnMgMen Connect()
        {
            KGnMgMen client = new KGnMgMen();
            client.Set_Appserver("localhost:" + port, "KGnMgMenWCF");
            return client;
        }

        private object[] Sql(string sql)
        {
            object rows;
            string error;
            Assert.Equal(0, server.EjecutarSQL(new object[] { sql }, out rows, out error));
            return (object[])rows;
        }

        /// <summary>
        /// Gives the client a one-second timeout and makes each insert into SALIDAS outlast it after
        /// the row is written, so the server commits what the client sees time out.
        /// </summary>
        private void SlowInsertsTimeOut()
        {
            // The view counts up to 20,000,000 through a recursive CTE, and the trigger evaluates
            // it after every insert into SALIDAS, so each insert writes its row and then keeps the
            // server busy well past one second. The timeout is set through reflection on
            // KGnMgMen's private com field, read as an IContextChannel.
            Sql("CREATE VIEW LENTA AS WITH RECURSIVE c(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM c WHERE n < 20000000) SELECT COUNT(*) FROM c; CREATE TRIGGER LENTO AFTER INSERT ON SALIDAS BEGIN SELECT * FROM LENTA; END");
            ((IContextChannel)typeof(KGnMgMen).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server)).OperationTimeout = TimeSpan.FromSeconds(1);
        }

        [Fact]
        public void LoginAcceptsSeededUserAndRefusesWrongPassword()
        {
            object loginOut;
            string error;
            Assert.Equal(0, server.ProgramLogin(new object[] { "ADMIN", "admin123" }, out loginOut, out error));
            Assert.Equal(new object[] { "ADMIN" }, loginOut);
            Assert.Equal("", error);

            // A new client tries the wrong password, so the logged-in session of server stays as
            // it is.
            Assert.Equal(1, Connect().ProgramLogin(new object[] { "ADMIN", "wrong" }, out loginOut, out error));
            Assert.Empty((object[])loginOut);
            Assert.Equal("Usuario o clave incorrectos", error);
        }

        [Fact]
        public void ProviderNamesAndParams()
        {
            // The names come from sqlite_master in name order, which is every table that the seed
            // creates.
            Assert.Equal(new object[] { "EMPLEADOS", "PROGRAMAS", "RMT", "SALIDAS", "USUARIOS" }, server.AS_GetProviderNames());
            Assert.Equal(new object[] { "CODIGO", "NOMBRE" }, server.AS_GetParams("EMPLEADOS", ref ownerData));
            Assert.Equal("owner", ownerData);
        }

        [Fact]
        public void GetRecordsNormalisesParamsAndCommandText()
        {
            int recsOut;
            object parameters = DBNull.Value;
            object all = server.AS_GetRecords("EMPLEADOS", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Assert.Equal(3, recsOut);
            // CODIGO comes back as 1L because SQLite integers are read as Int64.
            Assert.Equal(new object[] { 1L, "Ana Gomez" }, ((object[])all)[0]);

            parameters = 2;
            // The single value 2 binds to @p1 and matches Luis Perez and Marta Ruiz; Count 1 keeps
            // only the first of them, and afterwards parameters holds "".
            object some = server.AS_GetRecords("EMPLEADOS", 1, out recsOut, 0, "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO >= @p1", ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { "Luis Perez" } }, some);
            Assert.Equal(1, recsOut);
            Assert.Equal("", parameters);
        }

        [Fact]
        public void ApplyUpdatesReturnsDBNullOrCountsErrors()
        {
            int errors;
            object delta = new object[] { new object[] { 4, "Rosa Diaz" } };
            // The server sends null when no row fails, and the caller receives DBNull.Value.
            Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("EMPLEADOS", delta, 0, out errors, ref ownerData));
            Assert.Equal(0, errors);
            Assert.Equal(new object[] { 4L, "Rosa Diaz" }, server.AS_RowRequest("EMPLEADOS", 4, 0, ref ownerData));

            delta = new object[] { new object[] { "x", "Malo" }, new object[] { 5, "Eva Sol" } };
            // The row with "x" as CODIGO fails, and MaxErrors -1 sets no limit, so row 5 is still
            // written: 3 seeded rows + 4 + 5 gives the count of 5 below.
            object result = server.AS_ApplyUpdates("EMPLEADOS", delta, -1, out errors, ref ownerData);
            Assert.Equal(1, errors);
            Assert.Single((object[])result);
            Assert.Equal(new object[] { new object[] { 5L } }, Sql("SELECT COUNT(*) FROM EMPLEADOS"));

            SlowInsertsTimeOut();
            delta = new object[] { new object[] { "NOMINA", "ADMIN", "hoy" } };
            // The insert commits and the client then times out; a count of 1 shows the row was
            // written once and the timeout did not lead to a second insert.
            Assert.Throws<COMException>(() => server.AS_ApplyUpdates("SALIDAS", delta, 0, out errors, ref ownerData));
            Assert.Equal(new object[] { new object[] { 1L } }, Sql("SELECT COUNT(*) FROM SALIDAS"));
        }

        [Fact]
        public void RowAndDataRequests()
        {
            Assert.Equal(new object[] { 2L, "Luis Perez" }, server.AS_RowRequest("EMPLEADOS", 2, 0, ref ownerData));
            Assert.Null(server.AS_RowRequest("EMPLEADOS", 9, 0, ref ownerData));
            Assert.Equal(2, ((object[])server.AS_DataRequest("EMPLEADOS", new object[] { 1, 3 })).Length);
            // DBNull.Value, the empty COM variant, gives no rows instead of an error.
            Assert.Empty((object[])server.AS_DataRequest("EMPLEADOS", DBNull.Value));
        }

        [Fact]
        public void ExecuteRunsProviderCommand()
        {
            object parameters = 1;
            // A single value rather than an array binds to @p1, so the row with CODIGO 1 is
            // deleted and 2 rows remain.
            server.AS_Execute("EMPLEADOS", "DELETE FROM EMPLEADOS WHERE CODIGO = @p1", ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 2L } }, Sql("SELECT COUNT(*) FROM EMPLEADOS"));
        }

        [Fact]
        public void GenericReturnsRowCountAndRows()
        {
            object rows;
            // The first element is the SQL and the rest bind as @p1, @p2, ..., so 3 selects Marta
            // Ruiz; the result is the number of rows.
            Assert.Equal(1, server.Generic(new object[] { "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO = @p1", 3 }, out rows));
            Assert.Equal(new object[] { new object[] { "Marta Ruiz" } }, rows);
        }

        [Fact]
        public void EjecutarSQLReportsSqlError()
        {
            object rows;
            string error;
            Assert.Equal(1, server.EjecutarSQL(new object[] { "SELECT * FROM NADA" }, out rows, out error));
            Assert.Empty((object[])rows);
            Assert.Contains("no such table", error);

            SlowInsertsTimeOut();
            Assert.Throws<COMException>(() => server.EjecutarSQL(new object[] { "INSERT INTO SALIDAS VALUES('NOMINA', 'ADMIN', 'hoy')" }, out rows, out error));
            Assert.Equal(new object[] { new object[] { 1L } }, Sql("SELECT COUNT(*) FROM SALIDAS"));
        }

        [Fact]
        public void SessionCallsAreRecorded()
        {
            server.AsignaEmpresa(new object[] { "07" });
            server.ActualizarSalidas("NOMINA");
            // The id is the new RMT row's rowid, and DATOS holds the inputs joined with "|", so {
            // "A", 1 } is stored as "A|1".
            int id = server.GenerarRMT(new object[] { "A", 1 });
            Assert.Equal(new object[] { new object[] { "07" } }, Sql("SELECT EMPRESA FROM USUARIOS WHERE USUARIO = 'ADMIN'"));
            Assert.Equal(new object[] { new object[] { "ADMIN" } }, Sql("SELECT USUARIO FROM SALIDAS WHERE PROGRAMA = 'NOMINA'"));
            Assert.Equal(new object[] { new object[] { "ADMIN", "A|1" } }, Sql("SELECT USUARIO, DATOS FROM RMT WHERE ID = " + id));
        }

        [Fact]
        public void ProgramPathsAndServerDate()
        {
            object paths;
            // Each code gets its RUTA followed by a space and pStParams, and an unknown code gets
            // "".
            server.BuscarPathProgramaArreglo(new object[] { "NOMINA", "NADA" }, "/e", "A", "ADMIN", out paths);
            Assert.Equal(new object[] { @"C:\Programas\Nomina.exe /e", "" }, paths);
            Assert.InRange(server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void CallBeforeLoginGivesServerText()
        {
            // A client that is not logged in gets the server's fault text unchanged as the
            // COMException message.
            COMException ex = Assert.Throws<COMException>(() => Connect().AS_GetProviderNames());
            Assert.Equal("Sesion no iniciada", ex.Message);
        }

        [Fact]
        public void ReconnectRetriesOnlyWhereTheMemberReinitialises()
        {
            // Stop closes the listener and every connection but keeps the host's database, so the
            // 3 seeded rows are still there after Start. AS_GetRecords and then EjecutarSQL
            // succeed after a restart, while Generic fails with the text asserted below.
            host.Stop();
            host.Start(port);
            int recsOut;
            object parameters = DBNull.Value;
            Assert.Equal(3, ((object[])server.AS_GetRecords("EMPLEADOS", -1, out recsOut, 0, null, ref parameters, ref ownerData)).Length);

            host.Stop();
            host.Start(port);
            Assert.Equal(new object[] { new object[] { 3L } }, Sql("SELECT COUNT(*) FROM EMPLEADOS"));

            host.Stop();
            host.Start(port);
            object rows;
            COMException ex = Assert.Throws<COMException>(() => server.Generic(new object[] { "SELECT 1" }, out rows));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", ex.Message);
        }

        [Fact]
        public void DisposeClosesChannel()
        {
            // After Dispose, any call throws a COMException.
            server.Dispose();
            Assert.Throws<COMException>(() => server.AS_GetProviderNames());
        }
    }
}
