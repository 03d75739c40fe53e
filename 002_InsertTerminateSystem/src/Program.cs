/*
 * Inserts one row into HISTORIALTCLOUD and then runs a batch file, echoing its output to the
 * console. Main calls insertar, which does the insert first and starts the batch only after
 * ExecuteScalar returns.
 */
using Funcion;
using System;
using System.Diagnostics;

namespace Insert___Terminate_System
{
    public class Program
    {
        static public Funcion.Funcion funcion;
        static void Main(string[] args)
        {
            insertar();
        }

        static public void insertar()
        {            
            funcion = new Funcion.Funcion();
            string sql;
            // The new code is the current maximum CODHISTORIAL plus one, or 1 on an empty table,
            // so a maximum of 41 gives 42; the second value joins the database name and the time
            // in style 120, such as yyyy-mm-dd hh:mi:ss.
            sql = "DECLARE @CODIGO NUMERIC(18,0);" +
                  "SET @CODIGO = (SELECT ISNULL(MAX(CODHISTORIAL), 0) + 1 FROM HISTORIALTCLOUD);" +                  
                  "INSERT INTO HISTORIALTCLOUD VALUES (@CODIGO,DB_NAME()+ '_' + CONVERT(VARCHAR(20), GETDATE(), 120), GETDATE(),1);";
            funcion.ExecuteScalar(sql);

            EjecutarBatch(@"MataFreeFile.bat");
        }

        static public void EjecutarBatch(string batFilePath)
        {
            // Redirecting output requires UseShellExecute to be false.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = batFilePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                using (Process process = Process.Start(psi))
                {
                    // Leer la salida y errores
                    // Los errores se leen a la vez, para que ninguna de las dos tuberías se llene.
                    var lecturaErrores = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    // Result blocks until stderr is fully read, after stdout has ended.
                    string errors = lecturaErrores.Result;

                    // Esperar a que el proceso termine
                    process.WaitForExit();

                    // Imprimir la salida y errores
                    Console.WriteLine("Salida:");
                    Console.WriteLine(output);

                    if (!string.IsNullOrEmpty(errors))
                    {
                        Console.WriteLine("Errores:");
                        Console.WriteLine(errors);
                    }

                    // Mostrar el código de salida del proceso
                    Console.WriteLine($"Código de salida: {process.ExitCode}");
                }
            }
            catch (Exception ex)
            {
                // Failures in starting or reading the process are only printed, so they never
                // reach insertar or Main.
                Console.WriteLine("Ocurrió un error: " + ex.Message);
            }
        }
    }
}
