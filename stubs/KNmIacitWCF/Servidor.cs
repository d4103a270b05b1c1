// Stand-in for the Kactus application server, a whole host program that is not rebuilt here. It serves
// ServiceReference.IKNmIacitWCF at net.tcp://localhost:PORT/KNmIacitWCF, one instance per session, from an
// in-memory SQLite database shared by all sessions and made at start from datos.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Mono.Data.Sqlite;
using KNmIacitBD.ServiceReference;

namespace KNmIacitWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Servidor : IKNmIacitWCF
    {
        static readonly SqliteConnection conexion = CrearBase();
        static readonly object[] ninguno = new object[0];

        private string usuario;
        private string empresa;
        private readonly Dictionary<string, object[]> parametros = new Dictionary<string, object[]>();

        static void Main(string[] args)
        {
            Abrir(int.Parse(args[0]));
            Console.WriteLine("KNmIacitWCF escuchando en net.tcp://localhost:" + args[0] + "/KNmIacitWCF");
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Abrir(int puerto)
        {
            ServiceHost host = new ServiceHost(typeof(Servidor));
            host.AddServiceEndpoint(typeof(IKNmIacitWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + puerto + "/KNmIacitWCF");
            host.Open();
            return host;
        }

        static SqliteConnection CrearBase()
        {
            SqliteConnection con = new SqliteConnection("Data Source=:memory:");
            con.Open();
            using (StreamReader lector = new StreamReader(typeof(Servidor).Assembly.GetManifestResourceStream("datos.sql")))
            {
                new SqliteCommand(lector.ReadToEnd(), con).ExecuteNonQuery();
            }
            return con;
        }

        static SqliteCommand Comando(string sql, IEnumerable<object> valores)
        {
            SqliteCommand comando = new SqliteCommand(sql, conexion);
            foreach (object valor in valores)
            {
                comando.Parameters.Add(new SqliteParameter { Value = valor });
            }
            return comando;
        }

        static DataTable Leer(DataTable tabla, string sql, IEnumerable<object> valores, int cuantos = 0)
        {
            new SqliteDataAdapter(Comando(sql, valores)).Fill(0, Math.Max(cuantos, 0), tabla);
            return tabla;
        }

        static object[] Columna(string sql, IEnumerable<object> valores)
        {
            return Leer(new DataTable(), sql, valores).Rows.Cast<DataRow>().Select(fila => fila[0]).ToArray();
        }

        static byte[] Paquete(DataTable tabla)
        {
            MemoryStream flujo = new MemoryStream();
            tabla.WriteXml(flujo, XmlWriteMode.WriteSchema);
            return flujo.ToArray();
        }

        // Un solo "" quiere decir que no hay valores.
        static object[] Valores(object parametro)
        {
            object[] valores = parametro as object[] ?? new[] { parametro };
            return valores.Length == 1 && "".Equals(valores[0]) ? ninguno : valores;
        }

        // Cada llamada, salvo ProgramLogin, exige una sesión ingresada; los errores vuelven como FaultException.
        T Atender<T>(Func<T> trabajo)
        {
            if (usuario == null)
            {
                throw new FaultException("La sesión no ha ingresado: llame primero ProgramLogin");
            }
            lock (conexion)
            {
                try
                {
                    return trabajo();
                }
                catch (FaultException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new FaultException(ex.Message);
                }
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            lock (conexion)
            {
                pDataOUT = Leer(new DataTable(), "SELECT USUARIO, NOMBRE FROM USUARIOS WHERE USUARIO = ? AND CLAVE = ?", pDataIN.Take(2)).Rows.Cast<DataRow>().Select(fila => fila.ItemArray).FirstOrDefault();
            }
            usuario = pDataOUT == null ? null : (string)pDataOUT[0];
            pStError = usuario == null ? "Usuario o clave errados" : "";
            pDataOUT = pDataOUT ?? ninguno;
            return usuario == null ? 1 : 0;
        }

        public object AS_GetProviderNames()
        {
            return Atender(() => string.Join(",", Columna("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", ninguno)));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] valores = Valores(Params);
            DataTable tabla = Atender(() => Leer(new DataTable(ProviderName), CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, valores, Count));
            parametros[ProviderName] = valores;
            RecsOut = tabla.Rows.Count;
            return Paquete(tabla);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            DataTable fallidas = Atender(() =>
            {
                SqliteDataAdapter adaptador = new SqliteDataAdapter(Comando("SELECT * FROM " + ProviderName, ninguno));
                new SqliteCommandBuilder(adaptador);
                DataSet datos = new DataSet();
                DataTable tabla = adaptador.FillSchema(datos, SchemaType.Source, ProviderName)[0];
                datos.ReadXml(new MemoryStream((byte[])Delta), XmlReadMode.DiffGram);
                adaptador.ContinueUpdateOnError = true;
                adaptador.Update(tabla);
                DataTable errores = tabla.Clone();
                errores.Columns.Add("ERROR");
                foreach (DataRow fila in tabla.GetErrors())
                {
                    DataRowVersion version = fila.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;
                    errores.Rows.Add(tabla.Columns.Cast<DataColumn>().Select(columna => fila[columna, version]).Concat(new[] { fila.RowError }).ToArray());
                }
                return errores;
            });
            ErrorCount = fallidas.Rows.Count;
            return ErrorCount == 0 ? null : Paquete(fallidas);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Paquete(Atender(() =>
            {
                DataTable pedidas = new DataTable();
                pedidas.ReadXml(new MemoryStream((byte[])Row));
                object[] claves = Columna("SELECT name FROM pragma_table_info(?) WHERE pk > 0", new[] { ProviderName });
                string sql = "SELECT * FROM " + ProviderName + " WHERE " + string.Join(" AND ", claves.Select(clave => clave + " = ?"));
                DataTable tabla = new DataTable(ProviderName);
                foreach (DataRow fila in pedidas.Rows)
                {
                    Leer(tabla, sql, claves.Select(clave => fila[(string)clave]));
                }
                return tabla;
            }));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            object[] valores = Valores(Params);
            Atender(() => Comando(CommandText, valores).ExecuteNonQuery());
            parametros[ProviderName] = valores;
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            object[] valores = Atender(() => parametros.ContainsKey(ProviderName) ? parametros[ProviderName] : ninguno);
            return valores.Length == 0 ? null : string.Join(",", valores);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            string condicion = (string)Data[0];
            return Atender(() => Convert.ToInt32(Comando("SELECT COUNT(*) FROM " + ProviderName + (condicion == "" ? "" : " WHERE " + condicion), ninguno).ExecuteScalar()));
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = Atender(() => Valores(pDataIN).Length == 0 ? ninguno : Columna((string)pDataIN[0], pDataIN.Skip(1)));
            return pDataOUT.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string error = "";
            pDataOUT = Atender(() =>
            {
                try
                {
                    using (SqliteDataReader lector = Comando((string)pDataIN[0], pDataIN.Skip(1)).ExecuteReader())
                    {
                        object[] fila = new object[lector.FieldCount];
                        return lector.FieldCount == 0 ? new object[] { lector.RecordsAffected } : lector.Read() && lector.GetValues(fila) > 0 ? fila : ninguno;
                    }
                }
                catch (SqliteException ex)
                {
                    error = ex.Message;
                    return ninguno;
                }
            });
            pStError = error;
            return error == "" ? 0 : 1;
        }

        public DateTime BuscarFechaServidor()
        {
            return Atender(() => DateTime.Now);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = Atender(() => Columna("SELECT CODIGO FROM EMPRESAS WHERE CODIGO = ?", pDataIN.Take(1)).FirstOrDefault() as string)
                ?? throw new FaultException("La empresa " + pDataIN[0] + " no existe");
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Atender(() => Comando("INSERT INTO SALIDAS VALUES (?, ?, ?, ?)", new object[] { pStCodProg, usuario, empresa, DateTime.Now }).ExecuteNonQuery());
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            string extra = string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams;
            pDataOUT = Atender(() => pArrPrograma.Select(programa => Columna("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = ?", new[] { programa }).FirstOrDefault() is string ruta ? (object)(ruta + extra) : "").ToArray());
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return Atender(() =>
            {
                Comando("INSERT INTO RMT (DATOS) VALUES (?)", new object[] { string.Join(",", pDataIN) }).ExecuteNonQuery();
                return Convert.ToInt32(Comando("SELECT COUNT(*) FROM RMT", ninguno).ExecuteScalar());
            });
        }
    }
}
