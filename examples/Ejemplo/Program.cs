/*
 * Runs Funcion against the database named in App.config. It prints the server date and a rounded,
 * dotted amount, then empties TIPOIDENTIFICACION, refills it and lists what TipoIdentificacion
 * returns.
 */
using System;
using System.Data;

namespace Ejemplo
{
    /// <summary>
    /// Ejemplo de uso de Funcion contra la base de App.config.
    /// </summary>
    public class Program
    {
        static void Main(string[] args)
        {
            var funcion = new Funcion.Funcion();
            Console.WriteLine("Fecha del servidor: " + funcion.FunFechaServidor());
            // Going by the rounding tests, "12499" to a step of 500 gives "12000", which
            // Ponerpuntos prints as "12.000".
            Console.WriteLine("12.499 redondeado a 500: " + funcion.Ponerpuntos(funcion.AjusteRedondeo("12499", 500).ToString()));

            // Deleting first means every run starts from the same two rows, coded 1 and 2.
            funcion.ExecuteNonQuery("DELETE FROM TIPOIDENTIFICACION");
            funcion.ExecuteNonQuery("INSERT INTO TIPOIDENTIFICACION VALUES (1, 'CEDULA'), (2, 'RUC')");
            foreach (DataRow fila in funcion.TipoIdentificacion().Tables[0].Rows)
                Console.WriteLine("Identificación " + fila["Codigo"] + ": " + fila["Nombre"]);
        }
    }
}
