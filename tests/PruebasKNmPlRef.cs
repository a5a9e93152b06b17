/*
 * Calls each job of KNmPlRef through IKNmPlRef and Midas.IAppServer against a ServidorApp in the
 * same process, and checks the values that come back. xUnit builds a new instance of the class for
 * each test and disposes it afterward, so every test gets its own server, databases and client.
 * The constructor starts the server on port 0 so that the system picks a free port, reads that
 * port back, and points the client at it. Dispose releases the client before stopping the server.
 * The helpers log in, run SQL through EjecutarSQL, build a table with three rows, and restart the
 * server on the same port to drop the session.
 */
using System;
using System.Runtime.InteropServices;
using AppServer;
using KNmPlRefBD;
using Xunit;

namespace Pruebas
{
    /// <summary>
    /// Each job of KNmPlRef, called as the client program calls it, against the stand-in app
    /// server started in-process on a free port.
    /// </summary>
    public class PruebasKNmPlRef : IDisposable
    {
        const string Usuario = "ana", Clave = "secreta";
        const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Not readonly, because Reiniciar replaces it with a new server on the same port.
        /// </summary>
        ServidorApp servidor = new ServidorApp(0, Usuario, Clave);
        readonly KNmPlRef knmplref = new KNmPlRef();
        readonly IKNmPlRef cliente;
        readonly Midas.IAppServer appServer;
        /// <summary>
        /// Passed by reference to the AS_ calls. The AS_Execute test checks that it comes back
        /// unchanged.
        /// </summary>
        object propietario = "propietario";

        public PruebasKNmPlRef()
        {
            cliente = knmplref;
            appServer = knmplref;
            servidor.Iniciar();
            cliente.Set_Appserver("127.0.0.1", servidor.Puerto.ToString());
        }

        public void Dispose()
        {
            knmplref.Dispose();
            servidor.Detener();
        }

        int Ingresar(string clave, out object datos, out string error)
        {
            return cliente.ProgramLogin(new object[] { Usuario, clave }, out datos, out error);
        }

        object[] Sql(string sql, params object[] valores)
        {
            object[] pedido = new object[valores.Length + 1];
            pedido[0] = sql;
            valores.CopyTo(pedido, 1);
            cliente.EjecutarSQL(pedido, out object datos, out string error);
            Assert.Equal("", error);
            return (object[])datos;
        }

        /// <summary>
        /// Later tests rely on these three rows, codigo 1 to 3, named uno, dos and tres.
        /// </summary>
        void IngresarConTabla()
        {
            Assert.Equal(0, Ingresar(Clave, out _, out _));
            Sql("CREATE TABLE t (codigo INTEGER PRIMARY KEY, nombre TEXT); INSERT INTO t VALUES (1, 'uno'), (2, 'dos'), (3, 'tres')");
        }

        /// <summary>
        /// The new server has fresh databases and no logged-in session. The client's session is
        /// therefore gone while the same address still answers, because Detener has reset every
        /// connection of the old server.
        /// </summary>
        void Reiniciar()
        {
            int puerto = servidor.Puerto;
            servidor.Detener();
            servidor = new ServidorApp(puerto, Usuario, Clave);
            servidor.Iniciar();
        }

        /// <summary>
        /// Only cliente logs in, so otro's call on the same server fails, which shows that each
        /// KNmPlRef keeps a session of its own.
        /// </summary>
        [Fact]
        public void Set_Appserver_DaACadaClienteSuPropiaSesion()
        {
            using (KNmPlRef otro = new KNmPlRef())
            {
                otro.Set_Appserver("127.0.0.1", servidor.Puerto.ToString());
                Assert.Equal(0, Ingresar(Clave, out _, out _));
                cliente.BuscarFechaServidor();
                Assert.Throws<COMException>(() => otro.BuscarFechaServidor());
            }
        }

        [Fact]
        public void ProgramLogin_DevuelveLosDatosDelServidor()
        {
            Assert.Equal(0, Ingresar(Clave, out object datos, out string error));
            Assert.Equal(new object[] { Usuario }, datos);
            Assert.Equal("", error);
        }

        [Fact]
        public void ProgramLogin_RechazadoOServidorCaido()
        {
            // A wrong password gives 1 and the server's rejection text.
            Assert.Equal(1, Ingresar("mala", out _, out string error));
            Assert.Equal("Ingreso rechazado: usuario o clave incorrectos", error);

            int puerto = servidor.Puerto;
            servidor.Detener();
            // This points the client at a port where nothing listens. Login then gives 0 with
            // datos 0 and a non-empty error, so callers must check the error text and not only the
            // result.
            cliente.Set_Appserver("127.0.0.1", puerto.ToString());
            Assert.Equal(0, Ingresar(Clave, out object datos, out error));
            Assert.Equal(0, datos);
            Assert.NotEqual("", error);
        }

        [Fact]
        public void AS_GetRecords_EnviaParamsEscalarYLoDevuelveVacio()
        {
            IngresarConTabla();
            // The scalar 2 is bound as @p0, so codigo >= 2 reads "dos" and "tres". Params comes
            // back as an empty string.
            object parametros = 2;
            object datos = appServer.AS_GetRecords("t", -1, out int registros, 0, "SELECT nombre FROM t WHERE codigo >= @p0", ref parametros, ref propietario);
            Assert.Equal(new object[] { new object[] { "dos" }, new object[] { "tres" } }, datos);
            Assert.Equal(2, registros);
            Assert.Equal("", parametros);
        }

        [Fact]
        public void Conversiones_DeArgumentosYRespuestas()
        {
            IngresarConTabla();
            object parametros = DBNull.Value;
            object datos = appServer.AS_GetRecords("t", 1, out int registros, 0, null, ref parametros, ref propietario);
            // The INTEGER column comes back as long (1L), as SQLite gives it. Count 1 keeps only
            // the first row.
            Assert.Equal(new object[] { new object[] { 1L, "uno" } }, datos);
            Assert.Equal(1, registros);
            Assert.Equal("", parametros);

            // The server's null result for an update with no errors reaches the caller as
            // DBNull.Value.
            Assert.Equal(DBNull.Value, appServer.AS_ApplyUpdates("t", new object[] { new object[] { 4, "cuatro" } }, 0, out int errores, ref propietario));
            Assert.Equal(0, errores);

            // DBNull.Value sent where the server takes an array arrives as a one-element array
            // holding an empty string. This shows in what the echo returns, and in Generic's count
            // of 1.
            Assert.Equal(new object[] { "" }, appServer.AS_DataRequest("t", DBNull.Value));
            Assert.Equal(1, cliente.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "" }, datos);
        }

        [Fact]
        public void AS_ApplyUpdates_CuentaLasFilasQueFallan()
        {
            IngresarConTabla();
            // The second row has three values for a two-column table, so SQLite rejects it with a
            // message naming 3 values. The first row still replaces row 2 with "DOS", and only one
            // error is counted.
            object[] delta = { new object[] { 2, "DOS" }, new object[] { 5, "cinco", "de más" } };
            object datos = appServer.AS_ApplyUpdates("t", delta, 0, out int errores, ref propietario);
            Assert.Equal(1, errores);
            Assert.Contains("3 values", (string)((object[])datos)[0]);
            Assert.Equal(new object[] { new object[] { "DOS" } }, Sql("SELECT nombre FROM t WHERE codigo = 2"));
        }

        [Fact]
        public void AS_DataRequest_DevuelveLaRespuesta()
        {
            IngresarConTabla();
            Assert.Equal(new object[] { "hola", 7 }, appServer.AS_DataRequest("t", new object[] { "hola", 7 }));
        }

        [Fact]
        public void AS_GetProviderNames_DevuelveLasTablas()
        {
            IngresarConTabla();
            // The names come sorted and joined by commas. Every company database has programas and
            // salidas from the start.
            Assert.Equal("programas,salidas,t", appServer.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetParams_DevuelveLasColumnas()
        {
            IngresarConTabla();
            Assert.Equal(new object[] { "codigo", "nombre" }, appServer.AS_GetParams("t", ref propietario));
        }

        [Fact]
        public void AS_RowRequest_DevuelveLaFila()
        {
            IngresarConTabla();
            // The server matches 3 against the first column, codigo.
            Assert.Equal(new object[] { 3L, "tres" }, appServer.AS_RowRequest("t", 3, 0, ref propietario));
        }

        [Fact]
        public void AS_Execute_EjecutaYDevuelveParams()
        {
            IngresarConTabla();
            object parametros = new object[] { "UNO", 1 };
            appServer.AS_Execute("t", "UPDATE t SET nombre = @p0 WHERE codigo = @p1", ref parametros, ref propietario);
            // Params and the owner data both come back exactly as they were sent.
            Assert.Equal(new object[] { "UNO", 1 }, parametros);
            Assert.Equal("propietario", propietario);
            Assert.Equal(new object[] { new object[] { "UNO" } }, Sql("SELECT nombre FROM t WHERE codigo = 1"));
        }

        [Fact]
        public void Generic_DevuelveResultadoYDatos()
        {
            Ingresar(Clave, out _, out _);
            Assert.Equal(2, cliente.Generic(new object[] { "a", 5 }, out object datos));
            Assert.Equal(new object[] { "a", 5 }, datos);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaHoraDelServidor()
        {
            Ingresar(Clave, out _, out _);
            // Server and test share a clock, so the one-minute window only has to cover the time
            // the call takes.
            Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_RegistraLaSalida()
        {
            Ingresar(Clave, out _, out _);
            cliente.ActualizarSalidas("VENTAS");
            // The date column is left out of the SELECT because it holds the server's current
            // time.
            Assert.Equal(new object[] { new object[] { "VENTAS", Usuario } }, Sql("SELECT codigo, usuario FROM salidas"));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveUnPathPorPrograma()
        {
            Ingresar(Clave, out _, out _);
            Sql("INSERT INTO programas VALUES (@p0, @p1)", "VENTAS", "/opt/ventas");
            cliente.BuscarPathProgramaArreglo(new object[] { "VENTAS", "COMPRAS" }, "", "", Usuario, out object datos);
            // A program with no row gets an empty string, so the answer keeps one entry for each
            // program, in the order sent.
            Assert.Equal(new object[] { "/opt/ventas", "" }, datos);
        }

        [Fact]
        public void GenerarRMT_DevuelveElResultado()
        {
            Ingresar(Clave, out _, out _);
            Assert.Equal(3, cliente.GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void AsignaEmpresa_CambiaLaBaseDeLasLlamadas()
        {
            Ingresar(Clave, out _, out _);
            cliente.AsignaEmpresa(new object[] { "uno" });
            // This table is created only in company "uno".
            Sql("CREATE TABLE clientes (codigo)");
            cliente.AsignaEmpresa(new object[] { "dos" });
            Assert.Equal("programas,salidas", appServer.AS_GetProviderNames());
            cliente.AsignaEmpresa(new object[] { "uno" });
            // Switching back finds the table again, because the server keeps each company's
            // database for as long as it runs.
            Assert.Equal("clientes,programas,salidas", appServer.AS_GetProviderNames());
        }

        [Fact]
        public void EjecutarSQL_DevuelveFilasOElError()
        {
            Ingresar(Clave, out _, out _);
            // 41 is bound as @p0 and gives 42 as a long. The result 1 is the number of rows read.
            Assert.Equal(1, cliente.EjecutarSQL(new object[] { "SELECT @p0 + 1", 41 }, out object datos, out string error));
            Assert.Equal(new object[] { new object[] { 42L } }, datos);
            // An SQLite failure gives -1, with SQLite's message as the error.
            Assert.Equal(-1, cliente.EjecutarSQL(new object[] { "SELECT * FROM nada" }, out datos, out error));
            Assert.Contains("no such table", error);
        }

        [Fact]
        public void SesionCaida_ReconectaSoloDondeElCodigoReintenta()
        {
            Ingresar(Clave, out _, out _);
            Reiniciar();
            // After the restart, BuscarFechaServidor fails with the inactivity text. EjecutarSQL
            // on the new server then succeeds, and it could only do so with a logged-in session.
            COMException ex = Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
            Assert.Contains(Inactividad, ex.Message);
            Assert.Equal(new object[] { new object[] { 2L } }, Sql("SELECT 2"));

            servidor.Detener();
            // With no server listening at all, EjecutarSQL throws COMException too.
            Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "SELECT 2" }, out _, out _));
        }

        [Fact]
        public void FallaDelServidor_LlegaComoCOMExceptionConSuTexto()
        {
            // No login was made, so the server's fault reaches the caller as a COMException whose
            // message is the fault's text.
            COMException ex = Assert.Throws<COMException>(() => cliente.GenerarRMT(new object[] { 1 }));
            Assert.Equal("La sesión no ha iniciado sesión en el servidor de aplicaciones", ex.Message);
        }

        [Fact]
        public void Dispose_CierraElCanalOLoAbortaSiFallo()
        {
            Ingresar(Clave, out _, out _);
            knmplref.Dispose();
            // Calls made after Dispose throw.
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());

            // The same object works again after Set_Appserver and a new login.
            cliente.Set_Appserver("127.0.0.1", servidor.Puerto.ToString());
            Ingresar(Clave, out _, out _);
            Reiniciar();
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
            // The restart has dropped the session, so this Dispose runs on a broken channel, and
            // the test fails if it throws.
            knmplref.Dispose();
        }
    }
}
