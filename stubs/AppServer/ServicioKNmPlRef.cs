// Stand-in for the app server's service: one instance for each session, working on the in-memory
// SQLite database of the company that the session chose.
using System;
using System.Collections.Generic;
using System.Linq;
using KNmPlRefBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    /// <summary>
    /// Stand-in for the app server's service. A provider is a table of the company's database.
    /// </summary>
    public class ServicioKNmPlRef : IKNmPlRefWCF
    {
        readonly ServidorApp servidor;
        string empresa = "";

        public ServicioKNmPlRef(ServidorApp servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// The user that logged in on this session, or null.
        /// </summary>
        public string Usuario { get; private set; }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (Equals(pDataIN[0], servidor.Usuario) && Equals(pDataIN[1], servidor.Clave))
            {
                Usuario = servidor.Usuario;
                pDataOUT = new object[] { Usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = null;
            pStError = "Ingreso rechazado: usuario o clave incorrectos";
            return 1;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pStError = "";
            try
            {
                return Ejecutar((string)pDataIN[0], pDataIN.Skip(1).ToArray(), out pDataOUT);
            }
            catch (SqliteException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// The names joined by commas: the operation declares no known type, so an array could
        /// not reach the client.
        /// </summary>
        public object AS_GetProviderNames()
        {
            return string.Join(",", Primeros("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name"));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Primeros("SELECT name FROM pragma_table_info(@p0)", ProviderName);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Ejecutar(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Nombre(ProviderName) : CommandText, Params, out object[] filas);
            if (Count >= 0)
                filas = filas.Take(Count).ToArray();
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    Ejecutar("INSERT OR REPLACE INTO " + Nombre(ProviderName) + " VALUES (" + string.Join(", ", fila.Select((valor, i) => "@p" + i)) + ")", fila, out _);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            string primera = (string)((object[])AS_GetParams(ProviderName, ref OwnerData))[0];
            Ejecutar("SELECT * FROM " + Nombre(ProviderName) + " WHERE " + Nombre(primera) + " = @p0", new[] { Row }, out object[] filas);
            return filas.FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Ejecutar(CommandText, Params as object[], out _);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Ejecutar("INSERT INTO salidas VALUES (@p0, @p1, @p2)", new object[] { pStCodProg, Usuario, DateTime.Now }, out _);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = Array.ConvertAll(pArrPrograma, programa => Primeros("SELECT path FROM programas WHERE codigo = @p0", programa).FirstOrDefault() ?? "");
        }

        /// <summary>
        /// Runs sql with valores bound as @p0, @p1, … Returns the rows read, as filas, or the rows
        /// affected when sql reads none.
        /// </summary>
        int Ejecutar(string sql, object[] valores, out object[] filas)
        {
            using (SqliteCommand comando = servidor.Base(empresa).CreateCommand())
            {
                comando.CommandText = sql;
                for (int i = 0; valores != null && i < valores.Length; i++)
                    comando.Parameters.AddWithValue("@p" + i, valores[i] ?? DBNull.Value);
                using (SqliteDataReader lector = comando.ExecuteReader())
                {
                    List<object> lista = new List<object>();
                    while (lector.Read())
                    {
                        object[] fila = new object[lector.FieldCount];
                        lector.GetValues(fila);
                        lista.Add(Array.ConvertAll(fila, valor => valor is DBNull ? null : valor));
                    }
                    filas = lista.ToArray();
                    return lector.FieldCount > 0 ? filas.Length : lector.RecordsAffected;
                }
            }
        }

        /// <summary>
        /// The first column of each row that sql reads.
        /// </summary>
        object[] Primeros(string sql, params object[] valores)
        {
            Ejecutar(sql, valores, out object[] filas);
            return Array.ConvertAll(filas, fila => ((object[])fila)[0]);
        }

        static string Nombre(string identificador)
        {
            return "\"" + identificador.Replace("\"", "\"\"") + "\"";
        }
    }
}
