/*
 * Checks the Funcion and Sistema methods that need no database: rounding to a step, thousands
 * dots, splitting a DataTable into fixed-size parts, QR images decoded back with ZXing, and the
 * assembly path helpers.
 */
using System.Data;
using System.Drawing;
using System.IO;
using Xunit;

namespace Funcion.Tests
{
    /// <summary>
    /// Los trabajos de Funcion y Sistema que no usan la base de datos.
    /// </summary>
    public class CalculoTests
    {
        private readonly Funcion funcion = new Funcion();

        /// <summary>
        /// With a step of 500, 12499 drops to 12000 while 12500 rises to 13000, so halves round up.
        /// The last case expects a step of 10 to leave 1234 unchanged.
        /// </summary>
        [Theory]
        [InlineData("1234", 50, "1230")]
        [InlineData("1235", 50, "1240")]
        [InlineData("1249", 100, "1200")]
        [InlineData("1250", 100, "1300")]
        [InlineData("12499", 500, "12000")]
        [InlineData("12500", 500, "13000")]
        [InlineData("14999", 1000, "10000")]
        [InlineData("15000", 1000, "20000")]
        [InlineData("1234", 10, "1234")]
        public void AjusteRedondeo_RedondeaAlPaso(string importe, int redondeo, string esperado)
        {
            Assert.Equal(esperado, funcion.AjusteRedondeo(importe, redondeo));
        }

        /// <summary>
        /// null must come back as null, and three digits, with or without a minus, get no dot.
        /// </summary>
        [Theory]
        [InlineData("1234567", "1.234.567")]
        [InlineData(null, null)]
        [InlineData("123", "123")]
        [InlineData("-123", "-123")]
        public void Ponerpuntos_SeparaLosMiles(string cifra, string esperado)
        {
            Assert.Equal(esperado, funcion.Ponerpuntos(cifra));
        }

        [Fact]
        public void SplitDataTable_PartePorCantidadDeFilas()
        {
            var tabla = new DataTable();
            tabla.Columns.Add("N", typeof(int));
            for (int i = 0; i < 25; i++)
                tabla.Rows.Add(i);

            // 25 rows in parts of 10 give 10, 10 and 5. The second part runs from N = 10 to 19, so
            // row order is kept, and an empty table gives no parts.
            DataTable[] partes = funcion.SplitDataTable(tabla, 10);

            Assert.Equal(new[] { 10, 10, 5 }, System.Array.ConvertAll(partes, p => p.Rows.Count));
            Assert.Equal(new object[] { 10, 19 }, new[] { partes[1].Rows[0]["N"], partes[1].Rows[9]["N"] });
            Assert.Empty(funcion.SplitDataTable(tabla.Clone(), 10));
        }

        [Fact]
        public void QR_SeLeeDeVueltaEnJpegYPng()
        {
            Assert.Equal("https://ejemplo.com/jpeg", Leer(funcion.GenerarQRVectorial("https://ejemplo.com/jpeg")));
            Assert.Equal("https://ejemplo.com/png", Leer((byte[])funcion.generar("https://ejemplo.com/png")));
        }

        /// <summary>
        /// Decodes the image with ZXing and returns null when no code is found.
        /// </summary>
        private static string Leer(byte[] imagen)
        {
            using (var bitmap = new Bitmap(new MemoryStream(imagen)))
                return new ZXing.BarcodeReader().Decode(bitmap)?.Text;
        }

        [Fact]
        public void Sistema_NombraLaDllYAlQueLlama()
        {
            var sistema = new Sistema();
            string dll = typeof(Sistema).Assembly.Location;
            string pruebas = typeof(CalculoTests).Assembly.Location;

            // DLLPath and DLLName must name the Funcion assembly, while AppPath and AppExeName
            // must name the calling test assembly.
            Assert.Equal(Path.GetDirectoryName(dll), sistema.DLLPath());
            Assert.Equal(Path.GetFileName(dll), sistema.DLLName());
            Assert.Equal(Path.GetDirectoryName(pruebas), sistema.AppPath());
            Assert.Equal(Path.GetFileName(pruebas), sistema.AppExeName());
        }
    }
}
