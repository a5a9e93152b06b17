// The COM client's part: creates KNmPlRef as a COM client would, connects and logs in, then makes
// each call once through IKNmPlRef and Midas.IAppServer and prints what comes back.
using System;
using System.Linq;
using KNmPlRefBD;

namespace Ejemplo
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Both interfaces below are casts of this one object, so every call, whether made
            // through IKNmPlRef or through Midas.IAppServer, goes to the same KNmPlRef.
            KNmPlRef knmplref = new KNmPlRef();
            IKNmPlRef cliente = knmplref;
            Midas.IAppServer appServer = knmplref;
            // The first four arguments are, in order, the app server's host, its port, the user
            // and the password. With fewer than four arguments, the indexing throws
            // IndexOutOfRangeException.
            cliente.Set_Appserver(args[0], args[1]);
            int resultado = cliente.ProgramLogin(new object[] { args[2], args[3] }, out object datos, out string error);
            Console.WriteLine("ProgramLogin: " + resultado + " " + Texto(datos) + " " + error);
            // A login counts only when it returns 0 and the error text is empty. The tests show
            // that a server that cannot be reached still gives 0, with a non-empty error. Any
            // other outcome ends the program with exit code 1 before any other call.
            if (resultado != 0 || error != "")
                return 1;

            // The server keeps one database for each company, so the table created next, and every
            // later SQL and provider call, works on the "demo" database.
            cliente.AsignaEmpresa(new object[] { "demo" });
            Console.WriteLine("AsignaEmpresa: demo");
            // The first element is the SQL. The rest are bound in order as @p0 to @p3, so the rows
            // inserted are (1, "Ana") and (2, "Luis").
            resultado = cliente.EjecutarSQL(new object[] { "CREATE TABLE clientes (codigo INTEGER PRIMARY KEY, nombre TEXT); INSERT INTO clientes VALUES (@p0, @p1), (@p2, @p3)", 1, "Ana", 2, "Luis" }, out datos, out error);
            Console.WriteLine("EjecutarSQL: " + resultado + " " + Texto(datos) + " " + error);
            Console.WriteLine("AS_GetProviderNames: " + Texto(appServer.AS_GetProviderNames()));
            object parametros = DBNull.Value, propietario = "ejemplo";
            // The server trims the rows only when Count is 0 or more, so -1 asks for every row of
            // clientes.
            datos = appServer.AS_GetRecords("clientes", -1, out int registros, 0, null, ref parametros, ref propietario);
            Console.WriteLine("AS_GetRecords: " + registros + " " + Texto(datos));
            // Each inner array is one row, written with INSERT OR REPLACE into programas. This
            // gives "VENTAS" the path that BuscarPathProgramaArreglo finds later; errores stays 0
            // when no row fails.
            datos = appServer.AS_ApplyUpdates("programas", new object[] { new object[] { "VENTAS", "/opt/ventas" } }, 0, out int errores, ref propietario);
            Console.WriteLine("AS_ApplyUpdates: " + errores + " " + Texto(datos));
            // The server matches Row against the table's first column, codigo, so 2 reads Luis's
            // row.
            Console.WriteLine("AS_RowRequest: " + Texto(appServer.AS_RowRequest("clientes", 2, 0, ref propietario)));
            Console.WriteLine("AS_GetParams: " + Texto(appServer.AS_GetParams("clientes", ref propietario)));
            parametros = new object[] { "Eva", 1 };
            appServer.AS_Execute("clientes", "UPDATE clientes SET nombre = @p0 WHERE codigo = @p1", ref parametros, ref propietario);
            // The UPDATE has bound "Eva" and 1, so reading row 1 back shows the new name.
            Console.WriteLine("AS_Execute: " + Texto(parametros) + " " + Texto(appServer.AS_RowRequest("clientes", 1, 0, ref propietario)));
            Console.WriteLine("AS_DataRequest: " + Texto(appServer.AS_DataRequest("clientes", new object[] { "hola", 7 })));
            resultado = cliente.Generic(new object[] { "generico", 3 }, out datos);
            Console.WriteLine("Generic: " + resultado + " " + Texto(datos));
            Console.WriteLine("BuscarFechaServidor: " + cliente.BuscarFechaServidor());
            // Only "VENTAS" has a row in programas, so the answer holds its path and an empty
            // string for "COMPRAS".
            cliente.BuscarPathProgramaArreglo(new object[] { "VENTAS", "COMPRAS" }, "", "", args[2], out datos);
            Console.WriteLine("BuscarPathProgramaArreglo: " + Texto(datos));
            Console.WriteLine("GenerarRMT: " + cliente.GenerarRMT(new object[] { "rmt", 2026 }));
            // The server adds a row to salidas with this program code, the logged-in user and the
            // time, and the SELECT after it reads that row back.
            cliente.ActualizarSalidas("VENTAS");
            cliente.EjecutarSQL(new object[] { "SELECT codigo, usuario FROM salidas" }, out datos, out error);
            Console.WriteLine("ActualizarSalidas: " + Texto(datos));
            knmplref.Dispose();
            Console.WriteLine("Dispose");
            return 0;
        }

        /// <summary>
        /// Arrays recurse into brackets, so nested rows print as [[1, Ana], [2, Luis]]. Null and
        /// DBNull get their own words, because calling ToString on null would throw and
        /// DBNull.ToString gives an empty string.
        /// </summary>
        static string Texto(object valor)
        {
            if (valor is object[] arreglo)
                return "[" + string.Join(", ", arreglo.Select(Texto)) + "]";
            return valor == null ? "null" : valor is DBNull ? "DBNull" : valor.ToString();
        }
    }
}
