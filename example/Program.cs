// Does the COM client's part: creates KGnMgMen as the Delphi client would through COM and calls it.
// Arguments: server (host:port), service name, user, password, and optionally a one-value SELECT.
namespace Example
{
    using System;
    using System.Linq;
    using KGnMgMenBD;

    public static class Program
    {
        /// <summary>
        /// Expects at least four arguments and runs a fifth, if given, through EjecutarSQL.
        /// Set_Appserver has to come before ProgramLogin, and every later call needs a session that
        /// ProgramLogin accepted.
        /// </summary>
        public static void Main(string[] args)
        {
            KGnMgMen server = new KGnMgMen();
            server.Set_Appserver(args[0], args[1]);

            object loginOut;
            string loginError;
            int login = server.ProgramLogin(new object[] { args[2], args[3] }, out loginOut, out loginError);
            Console.WriteLine("ProgramLogin: " + login + " " + Show(loginOut) + " \"" + loginError + "\"");
            // Any result but 0 means the login was refused, so the object is disposed before any
            // other call is made, since those calls would fail without a login.
            if (login != 0)
            {
                server.Dispose();
                return;
            }

            Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
            object[] providers = (object[])server.AS_GetProviderNames();
            Console.WriteLine("AS_GetProviderNames: " + Show(providers));

            int recsOut;
            object parameters = DBNull.Value;
            object ownerData = null;
            // Count -1 asks for every record, a null CommandText for the provider's whole table
            // and DBNull.Value for no parameters; recsOut then holds the number of rows returned.
            object records = server.AS_GetRecords((string)providers[0], -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Console.WriteLine("AS_GetRecords " + providers[0] + ": " + recsOut + " records " + Show(records));

            if (args.Length > 4)
            {
                object rows;
                string error;
                int result = server.EjecutarSQL(new object[] { args[4] }, out rows, out error);
                Console.WriteLine("EjecutarSQL: " + result + " " + Show(rows) + " \"" + error + "\"");
            }
            server.Dispose();
        }

        /// <summary>
        /// Formats nested arrays recursively, so rows [[1, Ana Gomez]] print as "[[1, Ana Gomez]]"
        /// and a null prints as "null".
        /// </summary>
        private static string Show(object value)
        {
            object[] array = value as object[];
            return array == null ? (value ?? "null").ToString() : "[" + string.Join(", ", array.Select(Show)) + "]";
        }
    }
}
