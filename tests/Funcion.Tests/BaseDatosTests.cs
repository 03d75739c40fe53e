/*
 * Exercises Funcion's database methods against the SqlServer substitute configured in App.config.
 * Each test empties and refills the tables it reads through Llenar, so results don't depend on
 * test order or earlier runs. The shared "BD" collection stops xUnit from running these tests in
 * parallel with each other. Several tests repeat calls more times than the connection pool allows,
 * to show that each call releases its connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Funcion.Tests
{
    /// <summary>
    /// Los trabajos de Funcion contra el sustituto de SQL Server. Cada prueba borra y llena las
    /// tablas que usa.
    /// </summary>
    [Collection("BD")]
    public class BaseDatosTests
    {
        private readonly Funcion funcion = new Funcion();

        /// <summary>
        /// filas is pasted after VALUES unquoted, so it must already be a valid SQL row list such
        /// as "(1, 'D-001')".
        /// </summary>
        private void Llenar(string tabla, string filas)
        {
            funcion.ExecuteNonQuery("DELETE FROM " + tabla);
            funcion.ExecuteNonQuery("INSERT INTO " + tabla + " VALUES " + filas);
        }

        [Fact]
        public void ExecuteNonQueryYExecuteScalar_EscribenYLeen()
        {
            Llenar("DEVOLUCION", "(1, 'D-001')");

            Assert.Equal("D-001", funcion.ExecuteScalar("SELECT NUMDEVOLUCION FROM DEVOLUCION WHERE CODDEVOLUCION = 1"));
            // Against a missing table, ExecuteScalar is expected to give "" rather than throw,
            // while ExecuteNonQuery on one must throw SqlException.
            Assert.Equal("", funcion.ExecuteScalar("SELECT X FROM NO_EXISTE"));
            Assert.Throws<SqlException>(() => funcion.ExecuteNonQuery("INSERT INTO NO_EXISTE VALUES (1)"));
        }

        [Fact]
        public void FunFechaServidor_DaLaFechaDeHoy()
        {
            Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy"), funcion.FunFechaServidor());
        }

        [Fact]
        public void DescripcionTabla_DataTable_BuscaPorClaveYEmpresa()
        {
            // The stored description has trailing spaces, yet "CAJA1" is expected, so the method
            // must return it trimmed.
            Llenar("DETPC", "(1, 7, 3, 'CAJA1  ', 4455)");

            // Como primera llamada de un Funcion nuevo, sin una conexión de antes.
            Assert.Equal("CAJA1", new Funcion().DescripcionTabla_DataTable("IP", "DETPC", "CODSUCURSAL", "7", 1).Rows[0]["DESCRIPCION"]);
            // The same lookup with key 8 matches no row and must give an empty table rather than
            // throw.
            Assert.Empty(funcion.DescripcionTabla_DataTable("IP", "DETPC", "CODSUCURSAL", "8", 1).Rows);
        }

        [Fact]
        public void FechaSistema_LeeVersionYFechas()
        {
            // 'S4 ' and 'VENTAS ' must come back trimmed. One timestamp must yield FECHA as the
            // date alone, and HORA and FECHAACTUALIZACION as the full time.
            Llenar("SISTEMAS", "(4, 'S4 ', 'VENTAS ', '2.1', '2024-05-01 10:30:00')");

            using (SqlDataReader dr = funcion.FechaSistema(4, 1))
            {
                Assert.True(dr.Read());
                Assert.Equal("S4", dr["NUMSISTEMAS"]);
                Assert.Equal("VENTAS", dr["DESSISTEMAS"]);
                Assert.Equal("2.1", dr["NROVERSION"]);
                Assert.Equal(new DateTime(2024, 5, 1), dr["FECHA"]);
                Assert.Equal(new DateTime(2024, 5, 1, 10, 30, 0), dr["HORA"]);
                Assert.Equal(new DateTime(2024, 5, 1, 10, 30, 0), dr["FECHAACTUALIZACION"]);
            }

            // Cerrar el lector cierra su conexión: más llamadas que conexiones en el grupo de App.config.
            for (int i = 0; i < 3; i++)
                funcion.FechaSistema(4, 1).Close();
        }

        /// <summary>
        /// Rows are read in the order returned, so the assertions on Nombres also check sorting.
        /// </summary>
        private static string[] Nombres(object tabla)
        {
            return ((DataTable)tabla).Rows.Cast<DataRow>().Select(f => f["Nombre"].ToString()).ToArray();
        }

        [Fact]
        public void Listas_OrdenadasPorCodigo()
        {
            // Rows go in with codes descending, so sorted output proves ordering by code. 'OTRO',
            // whose third value is 5 rather than 7, is expected to be left out of MotivoEmision.
            Llenar("TIPOIDENTIFICACION", "(2, 'RUC'), (1, 'CEDULA')");
            Llenar("TIPOTRANSACCION", "(2, 'VENTA'), (1, 'COMPRA')");
            Llenar("MOTIVOEMISION", "(2, 'DEVOLUCION', 7), (1, 'DESCUENTO', 7), (3, 'OTRO', 5)");

            // TipoIdentificacion is expected to put a "NO ASIGNADO" entry ahead of the table's
            // rows.
            Assert.Equal(new[] { "NO ASIGNADO", "CEDULA", "RUC" }, Nombres(funcion.TipoIdentificacion().Tables[0]));
            Assert.Equal(new[] { "COMPRA", "VENTA" }, Nombres(funcion.TipoTransaccion()));
            Assert.Equal(new[] { "DESCUENTO", "DEVOLUCION" }, Nombres(funcion.MotivoEmision()));
            // Cada llamada cierra su conexión: más llamadas que conexiones en el grupo de App.config.
            for (int i = 0; i < 3; i++)
            {
                funcion.TipoTransaccion();
                funcion.MotivoEmision();
            }
        }

        [Fact]
        public void GrillaControlInsertar_CuentaLasFilas()
        {
            funcion.ExecuteNonQuery("DELETE FROM TIPOTRANSACCION");

            // The INSERT of two rows reports 2, and the UPDATE then touches both, reporting 2
            // again.
            Assert.Equal(2, funcion.GrillaControlInsertar("INSERT INTO TIPOTRANSACCION VALUES (5, 'A'), (6, 'B')"));
            // Cada llamada cierra su conexión; si no, el grupo de dos conexiones de App.config se agota.
            Assert.Equal(2, funcion.GrillaControlInsertar("UPDATE TIPOTRANSACCION SET DESTIPOTRANSACCION = 'C'"));
            // ExecuteScalar gives the count as the text "2", not a number.
            Assert.Equal("2", funcion.ExecuteScalar("SELECT COUNT(*) FROM TIPOTRANSACCION WHERE DESTIPOTRANSACCION = 'C'"));
        }

        private void Comprobantes()
        {
            // 1 y 2 son ventas electrónicas, 4 y 5 remisiones electrónicas, 3 no es electrónico.
            Llenar("TIPOCOMPROBANTE", "(1, 1, 1, 0), (2, 1, 1, 0), (3, 0, 1, 0), (4, 1, 0, 1), (5, 1, 0, 1)");
            Llenar("DETPC", "(1, 1, 1, 'A', 100), (1, 1, 2, 'A', 200), (1, 1, 4, 'A', 400)");
        }

        [Fact]
        public void Electronico_LeeLaMarca()
        {
            Comprobantes();

            Assert.True(funcion.verificarelectronico(1));
            Assert.False(funcion.verificarelectronico(3));
            Assert.False(funcion.verificarelectronico(99));
            Assert.True(funcion.esElectronico(2));
            Assert.False(funcion.esElectronico(3));
            // For an unknown code, esElectronico must throw, while verificarelectronico above
            // gives false.
            Assert.ThrowsAny<Exception>(() => funcion.esElectronico(99));
        }

        [Fact]
        public void Comprobante_DaElElectronicoEnUsoYElTimbrado()
        {
            Comprobantes();

            // Code 1 must map to 2 and code 3 to itself. recuperarTimbrado must read 200 from the
            // DETPC row whose third value is 2, and give 0 when no row matches.
            Assert.Equal(2, funcion.codcomprobante(1));
            Assert.Equal(3, funcion.codcomprobante(3));
            Assert.Equal("4", funcion.VerificarComprobante("5"));
            Assert.Equal("3", funcion.VerificarComprobante("3"));
            Assert.Equal(200, funcion.recuperarTimbrado("1", "2", "A", "1"));
            Assert.Equal(0, funcion.recuperarTimbrado("1", "9", "A", "1"));
        }

        [Fact]
        public void Devoluciones_PendientesDeRespuesta()
        {
            Llenar("VISTA_PENDIENTES_DE_RESPUESTA", "('DEV', 5, 'N-5')");
            Llenar("DEVOLUCION", "(5, 'N-5')");

            // N-5 is listed as pending, so it gives false, while N-6 gives true. Once the view is
            // emptied, N-6 must give false too.
            Assert.False(funcion.verificarnumdevolucion("N-5"));
            Assert.True(funcion.verificarnumdevolucion("N-6"));
            Assert.Equal("N-5", funcion.obtenernumdevolucion("5"));
            Assert.True(funcion.comprobarVistaPendienteRespuesta("5", "DEV"));
            Assert.False(funcion.comprobarVistaPendienteRespuesta("6", "DEV"));
            funcion.ExecuteNonQuery("DELETE FROM VISTA_PENDIENTES_DE_RESPUESTA");
            Assert.False(funcion.verificarnumdevolucion("N-6"));
        }

        [Fact]
        public void EjecutarScript_CorreUnaVezTrasElSi()
        {
            // SCRIPT.SQL is looked for next to the Funcion assembly. An empty file must give false
            // and be left in place.
            string script = Path.Combine(Path.GetDirectoryName(typeof(Funcion).Assembly.Location), "SCRIPT.SQL");
            File.WriteAllText(script, "");
            Assert.False(funcion.EjecutarScript());
            Assert.True(File.Exists(script));

            File.WriteAllText(script, "DELETE FROM TIPOTRANSACCION;\nINSERT INTO TIPOTRANSACCION VALUES (9, 'SCRIPT')");
            // xdotool responde Sí al cuadro de la pregunta.
            var fin = new ManualResetEvent(false);
            // Presses Return once a second, at most 30 times, until fin is set. This needs xdotool
            // and a display to answer the confirmation dialog.
            new Thread(() =>
            {
                for (int i = 0; i < 30 && !fin.WaitOne(1000); i++)
                    Process.Start("xdotool", "key Return").WaitForExit();
            }).Start();
            bool resultado = funcion.EjecutarScript();
            fin.Set();

            Assert.True(resultado);
            // After a confirmed run the file must be gone and the row it inserted must be
            // readable.
            Assert.False(File.Exists(script));
            Assert.Equal("SCRIPT", funcion.ExecuteScalar("SELECT DESTIPOTRANSACCION FROM TIPOTRANSACCION WHERE CODTIPOTRANSACCION = 9"));
        }
    }
}
