using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace BD
{
    /// <summary>
    /// Abre y cierra las conexiones de Funcion. La cadena de conexión es la entrada "ABD" de
    /// connectionStrings en el archivo de configuración del programa que corre.
    /// </summary>
    public class ABD
    {
        public SqlConnection Abrir()
        {
            SqlConnection cnn = new SqlConnection();
            Abrir(ref cnn);
            return cnn;
        }

        /// <summary>
        /// Una conexión que ya está abierta se deja como está.
        /// </summary>
        public void Abrir(ref SqlConnection cnn)
        {
            if (cnn.State == ConnectionState.Open)
                return;
            cnn.ConnectionString = ConfigurationManager.ConnectionStrings["ABD"].ConnectionString;
            cnn.Open();
        }

        public void Cerrar(ref SqlConnection cnn)
        {
            cnn?.Close();
        }
    }
}
