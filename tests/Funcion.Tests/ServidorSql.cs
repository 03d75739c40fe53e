using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Funcion.Tests
{
    /// <summary>
    /// Arranca el sustituto de SQL Server de stubs/SqlServer en el puerto de App.config, sobre una
    /// base nueva con el esquema de 001_Funcion/sql. Las pruebas de la colección "BD" corren de a
    /// una sobre esa base.
    /// </summary>
    public class ServidorSql : IDisposable
    {
        private readonly Process proceso;
        private readonly string archivo = Path.Combine(Path.GetTempPath(), "pruebas-" + Guid.NewGuid() + ".db");

        public ServidorSql()
        {
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(raiz, "stubs")))
                raiz = Path.GetDirectoryName(raiz.TrimEnd('/'));
            string dll = Directory.GetFiles(Path.Combine(raiz, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)[0];
            string puerto = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ABD"].ConnectionString).DataSource.Split(',')[1];
            string esquema = Path.Combine(raiz, "001_Funcion", "sql", "esquema.sql");
            proceso = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {puerto} \"{archivo}\" \"{esquema}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // La primera línea dice que ya escucha.
            proceso.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            proceso.Kill();
            proceso.WaitForExit();
            File.Delete(archivo);
        }
    }

    [CollectionDefinition("BD")]
    public class ColeccionBD : ICollectionFixture<ServidorSql>
    {
    }
}
