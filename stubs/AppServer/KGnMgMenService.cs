// Stand-in for the WCF application service: every operation of IKGnMgMenWCF over the shared
// in-memory SQLite database. One instance per connection holds the session's logged-in user.
namespace AppServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using KGnMgMenBD.ServiceReference;
    using Microsoft.Data.Sqlite;

    public class KGnMgMenService : IKGnMgMenWCF
    {
        private readonly SqliteConnection db;
        private string user;

        public KGnMgMenService(SqliteConnection db)
        {
            this.db = db;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN != null && pDataIN.Length >= 2 && Query("SELECT 1 FROM USUARIOS WHERE USUARIO = @p1 AND CLAVE = @p2", pDataIN[0], pDataIN[1]).Length > 0)
            {
                user = (string)pDataIN[0];
                pDataOUT = new object[] { user };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave incorrectos";
            return 1;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Query("UPDATE USUARIOS SET EMPRESA = @p1 WHERE USUARIO = @p2", pDataIN[0], LoggedIn());
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Query("INSERT INTO SALIDAS (PROGRAMA, USUARIO, FECHA) VALUES (@p1, @p2, @p3)", pStCodProg, LoggedIn(), DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(code =>
            {
                object[] rows = Query("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = @p1", code);
                return rows.Length == 0 ? "" : (object)(((object[])rows[0])[0] + " " + pStParams);
            }).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            object[] rows = Query("INSERT INTO RMT (USUARIO, DATOS) VALUES (@p1, @p2); SELECT last_insert_rowid()", LoggedIn(), string.Join("|", pDataIN));
            return Convert.ToInt32(((object[])rows[0])[0]);
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
            return pDataOUT.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            return Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(row => ((object[])row)[0]).ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            LoggedIn();
            return Columns(ProviderName);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            LoggedIn();
            string sql = CommandText == "" ? "SELECT * FROM " + Quote(ProviderName) : CommandText;
            object[] rows = Query(sql, Params);
            if (Count >= 0)
            {
                rows = rows.Take(Count).ToArray();
            }
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            LoggedIn();
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Query("INSERT OR REPLACE INTO " + Quote(ProviderName) + " VALUES (" + Placeholders(row.Length) + ")", row);
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                    if (MaxErrors >= 0 && errors.Count > MaxErrors)
                    {
                        break;
                    }
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            LoggedIn();
            object[] rows = Query("SELECT * FROM " + Quote(ProviderName) + " WHERE " + Quote((string)Columns(ProviderName)[0]) + " = @p1", Row);
            return rows.FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            LoggedIn();
            return Query("SELECT * FROM " + Quote(ProviderName) + " WHERE " + Quote((string)Columns(ProviderName)[0]) + " IN (" + Placeholders(Data.Length) + ")", Data);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            LoggedIn();
            Query(CommandText, Params as object[] ?? new object[] { Params });
        }

        private string LoggedIn()
        {
            if (user == null)
            {
                throw new FaultException("Sesion no iniciada");
            }
            return user;
        }

        private object[] Columns(string table)
        {
            return Query("SELECT name FROM pragma_table_info(@p1)", table).Select(row => ((object[])row)[0]).ToArray();
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// "@p1, @p2, ..." for count values, the names that Query gives them.
        /// </summary>
        private static string Placeholders(int count)
        {
            return string.Join(", ", Enumerable.Range(1, count).Select(i => "@p" + i));
        }

        /// <summary>
        /// Runs sql with values as @p1, @p2, ...; returns each row as object[] of its column values.
        /// </summary>
        private object[] Query(string sql, params object[] values)
        {
            lock (db)
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + (i + 1), values[i] ?? DBNull.Value);
                    }
                    List<object> rows = new List<object>();
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                            }
                        }
                        while (reader.NextResult());
                    }
                    return rows.ToArray();
                }
            }
        }
    }
}
