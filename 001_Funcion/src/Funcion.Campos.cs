using System.Data;
using System.Data.SqlClient;

namespace Funcion
{
    public partial class Funcion
    {
        // Campos compartidos por los métodos de Funcion.cs. ser, cmd y dt se crean con el objeto,
        // porque algunos métodos los usan sin crearlos antes.
        private BD.ABD ser = new BD.ABD();
        private SqlConnection cnn;
        private SqlCommand cmd = new SqlCommand();
        private SqlDataReader dr;
        private SqlDataAdapter da;
        private DataSet ds;
        private DataTable dt = new DataTable();
        private string sql;
    }
}
