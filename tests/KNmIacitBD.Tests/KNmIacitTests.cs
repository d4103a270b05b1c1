/*
 * Runs the KNmIacit client end to end against Servidor hosts run in the same process. Most tests
 * share one host on a free loopback port and one SQLite database, so the rows each test inserts
 * use their own codes (100s, 200s and so on). Tests that stop or restart a server open their own
 * host on another port. Every test logs in through Conectar first, because the server refuses
 * calls from a session that has not logged in. On the client side, server faults and channel
 * failures show up as COMException and null results as DBNull. Ocupar uses reflection to hold the
 * server's lock, so a call times out in the client while the server still runs it.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using KNmIacitBD;
using KNmIacitWCF;
using Xunit;

namespace KNmIacitBD.Tests
{
    public class KNmIacitTests
    {
        /// <summary>
        /// Static initializers run in text order, so puerto must stay above host, because Abrir
        /// needs the port already chosen; the host stays open for every test that uses puerto.
        /// </summary>
        static readonly int puerto = PuertoLibre();
        static readonly ServiceHost host = Servidor.Abrir(puerto);

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port. The listener is stopped at once
        /// so that Servidor.Abrir can bind the same port.
        /// </summary>
        static int PuertoLibre()
        {
            TcpListener oyente = new TcpListener(IPAddress.Loopback, 0);
            oyente.Start();
            int libre = ((IPEndPoint)oyente.LocalEndpoint).Port;
            oyente.Stop();
            return libre;
        }

        /// <summary>
        /// The login fails the test unless ProgramLogin returns 0. The caller owns the returned
        /// client and must dispose it.
        /// </summary>
        static KNmIacit Conectar(int puertoServidor)
        {
            KNmIacit servidor = new KNmIacit();
            servidor.Set_Appserver("localhost:" + puertoServidor, "KNmIacitWCF");
            object datos;
            string error;
            Assert.Equal(0, servidor.ProgramLogin(new object[] { "ADMIN", "kactus" }, out datos, out error));
            return servidor;
        }

        /// <summary>
        /// The first element is the SQL and the rest bind its ? marks in order. The result is the
        /// affected-row count, the first row, or an empty array, as EjecutarSQL builds it.
        /// </summary>
        static object[] Ejecutar(KNmIacit servidor, params object[] sentencia)
        {
            object datos;
            string error;
            Assert.Equal(0, servidor.EjecutarSQL(sentencia, out datos, out error));
            return (object[])datos;
        }

        // Retiene la base del servidor un segundo y acorta el plazo del canal, para que la llamada siguiente se venza
        // en el cliente mientras el servidor aún la aplica.
        static Task Ocupar(KNmIacit servidor)
        {
            ((IContextChannel)typeof(KNmIacit).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(servidor)).OperationTimeout = TimeSpan.FromMilliseconds(300);
            // This is the static object that Atender and ProgramLogin lock, and it is shared by
            // every host in the process, so holding it stalls every session.
            object conexion = typeof(Servidor).GetField("conexion", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ManualResetEventSlim tomada = new ManualResetEventSlim();
            Task ocupada = Task.Run(() => { lock (conexion) { tomada.Set(); Thread.Sleep(1000); } });
            // Waiting until the task really holds the lock makes sure the next call blocks.
            // Otherwise the call could run before the task starts. The caller must wait on the
            // returned task so the lock is released.
            tomada.Wait();
            return ocupada;
        }

        /// <summary>
        /// AcceptChanges leaves every row Unchanged, so a later GetChanges holds only the edits the
        /// test makes afterwards.
        /// </summary>
        static DataSet Leer(object paquete)
        {
            DataSet datos = new DataSet();
            datos.ReadXml(new MemoryStream((byte[])paquete));
            datos.AcceptChanges();
            return datos;
        }

        /// <summary>
        /// A Count of -1 is clamped to 0 by Math.Max in the server, and Fill treats 0 as no row
        /// limit, so every matching row comes back.
        /// </summary>
        static DataSet Registros(Midas.IAppServer servidor, string comando, object parametros)
        {
            int filas;
            object propietario = null;
            return Leer(servidor.AS_GetRecords("EMPLEADOS", -1, out filas, 0, comando, ref parametros, ref propietario));
        }

        [Fact]
        public void ProgramLogin_DevuelveElNombreOElError()
        {
            using (KNmIacit servidor = new KNmIacit())
            {
                servidor.Set_Appserver("localhost:" + puerto, "KNmIacitWCF");
                object datos;
                string error;
                // A wrong password returns 1 with the fixed message. The same client can still log
                // in afterwards without reconnecting.
                Assert.Equal(1, servidor.ProgramLogin(new object[] { "ANA", "mala" }, out datos, out error));
                Assert.Equal("Usuario o clave errados", error);
                Assert.Equal(0, servidor.ProgramLogin(new object[] { "ANA", "clave1" }, out datos, out error));
                Assert.Equal(new object[] { "ANA", "Ana Gómez" }, datos);
            }

            // A separate host lets this test stop its server without touching the shared one.
            // After Close, a login on the dead channel reports failure as 1 instead of throwing.
            int propio = PuertoLibre();
            ServiceHost anfitrion = Servidor.Abrir(propio);
            KNmIacit caido = Conectar(propio);
            anfitrion.Close();
            object salida;
            string falla;
            Assert.Equal(1, caido.ProgramLogin(new object[] { "ANA", "clave1" }, out salida, out falla));
        }

        [Fact]
        public void AS_GetProviderNames_ListaLasTablas()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                // The server takes the names from sqlite_master ordered by name, so the string is
                // the sorted table list joined by commas.
                Assert.Equal("EMPLEADOS,EMPRESAS,PROGRAMAS,RMT,SALIDAS,USUARIOS", servidor.AS_GetProviderNames());
            }
        }

        [Fact]
        public void AS_GetRecords_LimitaFiltraYNoEnviaParametrosNulos()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                int filas;
                object parametros = DBNull.Value, propietario = null;
                // A Count of 2 caps the read at two rows, and RecsOut reports the rows actually
                // returned.
                DataSet datos = Leer(servidor.AS_GetRecords("EMPLEADOS", 2, out filas, 0, null, ref parametros, ref propietario));
                Assert.Equal(2, filas);
                Assert.Equal(2, datos.Tables["EMPLEADOS"].Rows.Count);
                // The client hands Params back as "" after a DBNull. The server treats a lone ""
                // as no values, so AS_GetParams has nothing stored and gives null.
                Assert.Equal("", parametros);
                Assert.Null(servidor.AS_GetParams("EMPLEADOS", ref propietario));

                // The single value 2 binds the ?, so only codes 1 and 2 come back, in code order.
                DataTable tabla = Registros(servidor, "SELECT NOMBRE FROM EMPLEADOS WHERE CODIGO <= ? ORDER BY CODIGO", 2).Tables[0];
                Assert.Equal(new[] { "Pedro Pérez", "María López" }, new[] { tabla.Rows[0][0], tabla.Rows[1][0] });
                Assert.Equal(2, tabla.Rows.Count);
            }
        }

        [Fact]
        public void AS_ApplyUpdates_AplicaCambiosYCuentaErrores()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                // Row 100 is inserted directly, so the delta below holds one modified row and one
                // added row.
                Ejecutar(servidor, "INSERT INTO EMPLEADOS VALUES (100, 'Prueba cambio', 1000)");
                DataSet datos = Registros(servidor, "SELECT * FROM EMPLEADOS WHERE CODIGO = ?", 100);
                DataTable tabla = datos.Tables["EMPLEADOS"];
                tabla.Rows[0]["NOMBRE"] = "Prueba cambiada";
                // The values use the types the read-back schema gives: long for CODIGO and double
                // for SALARIO.
                tabla.Rows.Add(101L, "Prueba nueva", 2000.0);
                int errores;
                object propietario = null;
                // The server returns null when no row fails, and the client delivers that as
                // DBNull.
                Assert.Equal(DBNull.Value, servidor.AS_ApplyUpdates("EMPLEADOS", Delta(datos), -1, out errores, ref propietario));
                Assert.Equal(0, errores);
                Assert.Equal(new object[] { "Prueba cambiada", "Prueba nueva" }, Ejecutar(servidor, "SELECT MIN(NOMBRE), MAX(NOMBRE) FROM EMPLEADOS WHERE CODIGO IN (100, 101)"));

                // AcceptChanges drops the edits already applied, so the next delta carries only
                // the new row.
                datos.AcceptChanges();
                // Code 1 already exists, so this insert breaks a constraint. Because the server
                // sets ContinueUpdateOnError, the failure comes back as one row with an ERROR
                // column instead of a fault.
                tabla.Rows.Add(1L, "Clave repetida", 1.0);
                DataTable fallidas = Leer(servidor.AS_ApplyUpdates("EMPLEADOS", Delta(datos), -1, out errores, ref propietario)).Tables[0];
                Assert.Equal(1, errores);
                Assert.Equal("Clave repetida", fallidas.Rows[0]["NOMBRE"]);
                Assert.Contains("constraint", (string)fallidas.Rows[0]["ERROR"]);

                datos.AcceptChanges();
                // The server is held for one second while the client timeout is 300 ms, so the
                // client gives up first. The TimeoutException then arrives wrapped in a
                // COMException.
                tabla.Rows.Add(102L, "Prueba vencida", 3000.0);
                Task ocupada = Ocupar(servidor);
                Assert.Contains("TimeoutException", Assert.Throws<COMException>(() => servidor.AS_ApplyUpdates("EMPLEADOS", Delta(datos), -1, out errores, ref propietario)).Message);
                // Waiting lets the lock go before the client is disposed and before later calls
                // need the database.
                ocupada.Wait();
            }
        }

        static byte[] Delta(DataSet datos)
        {
            MemoryStream flujo = new MemoryStream();
            // GetChanges keeps only added, modified and deleted rows. DiffGram mode writes both
            // original and current values, which the server reads with XmlReadMode.DiffGram to
            // build its updates.
            datos.GetChanges().WriteXml(flujo, XmlWriteMode.DiffGram);
            return flujo.ToArray();
        }

        [Fact]
        public void AS_RowRequest_DevuelveLosValoresActuales()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                Ejecutar(servidor, "INSERT INTO EMPLEADOS VALUES (200, 'Prueba fila', 1000)");
                MemoryStream fila = new MemoryStream();
                // The row is serialized with its schema before the UPDATE, so it still holds
                // salary 1000. The server only uses its primary-key columns.
                Registros(servidor, "SELECT * FROM EMPLEADOS WHERE CODIGO = ?", 200).Tables[0].WriteXml(fila, XmlWriteMode.WriteSchema);
                Ejecutar(servidor, "UPDATE EMPLEADOS SET SALARIO = 1500 WHERE CODIGO = 200");
                object propietario = null;
                DataTable actual = Leer(servidor.AS_RowRequest("EMPLEADOS", fila.ToArray(), 0, ref propietario)).Tables[0];
                // The server reads the row again by primary key, so the current 1500 comes back,
                // not the 1000 that was sent.
                Assert.Equal(1500.0, actual.Rows[0]["SALARIO"]);
                Assert.Equal(1, actual.Rows.Count);
            }
        }

        [Fact]
        public void AS_Execute_CambiaLasFilasYRecuerdaElParametro()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                Ejecutar(servidor, "INSERT INTO EMPLEADOS VALUES (300, 'Prueba ejecutar', 1), (301, 'Prueba ejecutar', 2)");
                // A single value is accepted as Params without an array. It binds the one ?, so
                // 5000 in each of the two rows gives the sum 10000.
                object parametros = 5000, propietario = null;
                servidor.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET SALARIO = ? WHERE CODIGO IN (300, 301)", ref parametros, ref propietario);
                Assert.Equal(new object[] { 10000.0 }, Ejecutar(servidor, "SELECT SUM(SALARIO) FROM EMPLEADOS WHERE CODIGO IN (300, 301)"));
                // AS_Execute stores the values under the provider name, and AS_GetParams joins
                // them with commas.
                Assert.Equal("5000", servidor.AS_GetParams("EMPLEADOS", ref propietario));
            }
        }

        [Fact]
        public void AS_DataRequest_CuentaLasFilasQueCumplen()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                // The first element is pasted in as a WHERE clause. Passing DBNull yields the
                // unfiltered count of the two companies.
                Assert.Equal(1, servidor.AS_DataRequest("EMPRESAS", new object[] { "CODIGO = '01'" }));
                Assert.Equal(2, servidor.AS_DataRequest("EMPRESAS", DBNull.Value));
            }
        }

        [Fact]
        public void Generic_DevuelveLaPrimeraColumnaYElConteo()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                object datos;
                // The first element is the SQL and the rest bind its ? marks. The return value is
                // how many values the first column produced.
                Assert.Equal(2, servidor.Generic(new object[] { "SELECT CODIGO FROM PROGRAMAS WHERE CODIGO IN (?, ?) ORDER BY CODIGO", "NMNOMINA", "BIEMPLEA" }, out datos));
                Assert.Equal(new object[] { "BIEMPLEA", "NMNOMINA" }, datos);
                // DBNull means no statement at all: the result is 0 and an empty array, not an
                // error.
                Assert.Equal(0, servidor.Generic(DBNull.Value, out datos));
                Assert.Empty((object[])datos);
            }
        }

        [Fact]
        public void EjecutarSQL_DevuelveFilasAfectadasPrimeraFilaOError()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                // A statement without result columns returns its affected-row count as the only
                // element.
                Assert.Equal(new object[] { 1 }, Ejecutar(servidor, "INSERT INTO EMPLEADOS VALUES (?, ?, ?)", 400, "Prueba SQL", 10));
                // A query returns its first row. SALARIO reads back as 10.0 even though it was
                // bound as the int 10.
                Assert.Equal(new object[] { "Prueba SQL", 10.0 }, Ejecutar(servidor, "SELECT NOMBRE, SALARIO FROM EMPLEADOS WHERE CODIGO = 400"));
                object datos;
                string error;
                // SQLite errors do not throw here: EjecutarSQL returns 1 and puts the message in
                // error.
                Assert.Equal(1, servidor.EjecutarSQL(new object[] { "SELECT * FROM NO_EXISTE" }, out datos, out error));
                Assert.Contains("NO_EXISTE", error);

                Task ocupada = Ocupar(servidor);
                // The lock only delays the server, so the insert still runs after the client has
                // timed out, as the count of 1 below shows.
                Assert.Contains("TimeoutException", Assert.Throws<COMException>(() => Ejecutar(servidor, "INSERT INTO RMT (DATOS) VALUES ('Prueba vencida')")).Message);
                ocupada.Wait();
                Assert.Equal(new object[] { 1L }, Ejecutar(servidor, "SELECT COUNT(*) FROM RMT WHERE DATOS = 'Prueba vencida'"));
            }
        }

        [Fact]
        public void AsignaEmpresa_YActualizarSalidas_DejanLaSalida()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                // The server session keeps the company code, and ActualizarSalidas writes it into
                // SALIDAS along with the logged-in user.
                servidor.AsignaEmpresa(new object[] { "02" });
                servidor.ActualizarSalidas("PRUEBA10");
                Assert.Equal(new object[] { "ADMIN", "02" }, Ejecutar(servidor, "SELECT USUARIO, EMPRESA FROM SALIDAS WHERE PROGRAMA = 'PRUEBA10'"));
                // An unknown code makes the server throw a FaultException. The client turns it
                // into a COMException whose message is exactly the fault text.
                COMException falla = Assert.Throws<COMException>(() => servidor.AsignaEmpresa(new object[] { "99" }));
                Assert.Equal("La empresa 99 no existe", falla.Message);
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveRutasConParametros()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                object rutas;
                object[] programas = { "NMNOMINA", "NO_EXISTE", "BIEMPLEA" };
                // Each code maps to its RUTA, and an unknown code gives "" in the same position,
                // so the output lines up with the input.
                servidor.BuscarPathProgramaArreglo(programas, "", "U", "ADMIN", out rutas);
                Assert.Equal(new object[] { @"C:\Kactus\NmNomina.exe", "", @"C:\Kactus\BiEmplea.exe" }, rutas);
                // A non-empty parameter string is appended after one space, and only to paths that
                // were found.
                servidor.BuscarPathProgramaArreglo(programas, "/E01", "U", "ADMIN", out rutas);
                Assert.Equal(new object[] { @"C:\Kactus\NmNomina.exe /E01", "", @"C:\Kactus\BiEmplea.exe /E01" }, rutas);
            }
        }

        [Fact]
        public void GenerarRMT_AumentaElConteo()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                // The count covers all RMT rows, including those other tests add, so only the
                // increase by one is checked.
                int antes = servidor.GenerarRMT(new object[] { "02", 2026, 11 });
                Assert.Equal(antes + 1, servidor.GenerarRMT(new object[] { "02", 2026, 12 }));
            }
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaHora()
        {
            using (KNmIacit servidor = Conectar(puerto))
            {
                // The server returns its own DateTime.Now, and the ±60 second window allows for
                // the call time.
                Assert.InRange((servidor.BuscarFechaServidor() - DateTime.Now).TotalSeconds, -60, 60);
            }
        }

        [Fact]
        public void TrasPerderLaSesion_ReconectaEIngresaDeNuevo()
        {
            int propio = PuertoLibre();
            ServiceHost anfitrion = Servidor.Abrir(propio);
            using (KNmIacit servidor = Conectar(propio))
            {
                // Restarting the host loses the server session, so the first call fails with the
                // client's message. The next call succeeds, which the server allows only after a
                // new login, so the client reconnected and logged in again.
                anfitrion.Close();
                anfitrion = Servidor.Abrir(propio);
                object datos;
                COMException falla = Assert.Throws<COMException>(() => servidor.Generic(new object[] { "SELECT 1" }, out datos));
                Assert.Contains("El tiempo de inactividad ha sido superado", falla.Message);
                Assert.Equal(2, Registros(servidor, "SELECT * FROM EMPLEADOS WHERE CODIGO <= 2", "").Tables[0].Rows.Count);

                // A second restart shows the recovery repeats. The first call fails again and the
                // following one works.
                anfitrion.Close();
                anfitrion = Servidor.Abrir(propio);
                Assert.Throws<COMException>(() => Ejecutar(servidor, "SELECT 1"));
                Assert.Equal(new object[] { 1L }, Ejecutar(servidor, "SELECT 1"));
            }
            anfitrion.Close();
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            int propio = PuertoLibre();
            ServiceHost anfitrion = Servidor.Abrir(propio);
            KNmIacit servidor = Conectar(propio);
            // After Dispose the channel is closed, so the call fails with ObjectDisposedException
            // wrapped in a COMException.
            servidor.Dispose();
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => servidor.BuscarFechaServidor()).Message);

            servidor = Conectar(propio);
            // Dispose after the host has already closed must still finish without throwing.
            anfitrion.Close();
            servidor.Dispose();
        }
    }
}
