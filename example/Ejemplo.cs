// Hace lo que un programa Delphi de Kactus al cargar la clase COM: Ejemplo.exe PUERTO USUARIO CLAVE
using System;
using System.Data;
using System.IO;
using KNmIacitBD;

class Ejemplo
{
    static void Main(string[] args)
    {
        using (KNmIacit servidor = new KNmIacit())
        {
            // Only the port comes from the arguments; host localhost and service KNmIacitWCF match
            // the address the server listens on.
            servidor.Set_Appserver("localhost:" + args[0], "KNmIacitWCF");
            object datos;
            string error;
            // A nonzero result means the user or password failed, and error holds why. The server
            // refuses every later call until a login succeeds.
            if (servidor.ProgramLogin(new object[] { args[1], args[2] }, out datos, out error) != 0)
            {
                Console.WriteLine(error);
                return;
            }
            Console.WriteLine("Proveedores: " + servidor.AS_GetProviderNames());

            Midas.IAppServer appServer = servidor;
            int filas;
            object parametros = DBNull.Value, propietario = null;
            DataTable empleados = new DataTable();
            // Count 3 caps the rows and "" reads the whole table; the reply is XML bytes with
            // schema.
            empleados.ReadXml(new MemoryStream((byte[])appServer.AS_GetRecords("EMPLEADOS", 3, out filas, 0, "", ref parametros, ref propietario)));
            foreach (DataRow fila in empleados.Rows)
            {
                Console.WriteLine(string.Join(" | ", fila.ItemArray));
            }
            Console.WriteLine("Fecha del servidor: " + servidor.BuscarFechaServidor());
        }
    }
}
