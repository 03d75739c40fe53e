/*
 * Tests the insert/terminate program against the shared "BD" database, capturing console output to
 * check what it prints. One test clears HISTORIALTCLOUD, runs insertar twice and expects two rows
 * and an error message; the other runs a throwaway script through EjecutarBatch.
 */
using System;
using System.Diagnostics;
using System.IO;
using Insert___Terminate_System;
using Xunit;

namespace Funcion.Tests
{
    /// <summary>
    /// Joins the "BD" collection, so these tests share its database server and run one at a time
    /// with the others in it.
    /// </summary>
    [Collection("BD")]
    public class InsertTerminateSystemTests
    {
        /// <summary>
        /// Returns everything the action writes to the console; finally restores the real writer
        /// even if the action throws.
        /// </summary>
        private static string Salida(Action accion)
        {
            TextWriter consola = Console.Out;
            var salida = new StringWriter();
            Console.SetOut(salida);
            try
            {
                accion();
            }
            finally
            {
                Console.SetOut(consola);
            }

            return salida.ToString();
        }

        [Fact]
        public void insertar_AnotaUnaFilaPorCorrida()
        {
            var funcion = new Funcion();
            // Empties the table so the count sees only this test's two runs.
            funcion.ExecuteNonQuery("DELETE FROM HISTORIALTCLOUD");

            // En la carpeta de las pruebas no hay MataFreeFile.bat: el error se muestra.
            string salida = Salida(() =>
            {
                Program.insertar();
                Program.insertar();
            });

            Assert.Contains("Ocurrió un error", salida);
            Assert.Equal("2", funcion.ExecuteScalar("SELECT COUNT(*) FROM HISTORIALTCLOUD"));
            Assert.Matches(@"^PRUEBAS_\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", funcion.ExecuteScalar("SELECT DESHISTORIAL FROM HISTORIALTCLOUD WHERE CODHISTORIAL = 2"));
        }

        [Fact]
        public void EjecutarBatch_MuestraSalidaErroresYCodigo()
        {
            string script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bat");
            // Despite the .bat name, this is a shell script writing to both streams and exiting
            // with code 3.
            File.WriteAllText(script, "#!/bin/sh\necho hola\necho malo >&2\nexit 3\n");
            // Waits for chmod so the script is executable before it runs; needs a Unix-like
            // system.
            Process.Start("chmod", "+x " + script).WaitForExit();

            string salida = Salida(() => Program.EjecutarBatch(script));

            Assert.Contains("Salida:\nhola", salida);
            Assert.Contains("Errores:\nmalo", salida);
            Assert.Contains("Código de salida: 3", salida);
        }
    }
}
