/*
 * Gathers database helpers for a Windows Forms application, plus QR image and number formatting
 * utilities. Most database methods follow the same cycle on shared instance fields. Each gets a
 * connection from ser.Abrir, puts the statement in sql and cmd, runs it, and hands the connection
 * back to ser.Cerrar in a finally block. Because ser, cnn, cmd, sql, dr and da are fields, each
 * call overwrites what the previous one left. DescripcionTabla_DataTable, FechaSistema,
 * TipoIdentificacion, TipoTransaccion and MotivoEmision use ser, and in one case cmd, without
 * creating them, so an earlier call must have set them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Funcion
{
    public partial class Funcion
    {
        /// <summary>
        /// Runs a one-off SQL script stored as SCRIPT.SQL in the assembly's folder, after the user
        /// confirms it in a message box, and returns true only when the script executed. The file
        /// is deleted right after ExecuteNonQuery succeeds, so a script runs at most once. If
        /// execution throws, control jumps to the catch before File.Delete and the file stays for
        /// the next attempt. A missing file, an empty file, a "No" answer or any exception all
        /// yield false.
        /// </summary>
        public bool EjecutarScript()
        {
            try
            {
                // The RichTextBox serves only to load the file as plain text into a string.
                RichTextBox txt = new RichTextBox();
                ser = new BD.ABD();
                cnn = ser.Abrir();
                string path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                path = path + "\\SCRIPT.SQL";
                sql = "";
                if (File.Exists(path))
                {
                    txt.LoadFile(path, RichTextBoxStreamType.PlainText);
                    sql = txt.Text;
                    if (sql != "")
                    {
                        if (Interaction.MsgBox("¿Desea ejecutar este SCRIPT?\n" + sql, MsgBoxStyle.YesNo | MsgBoxStyle.Question, "Función") == MsgBoxResult.Yes)
                        {
                            ser.Abrir(ref cnn);
                            cmd = new SqlCommand();
                            cmd.Connection = cnn;
                            cmd.CommandText = sql;
                            // The whole file goes to the server as one command, so it must be text
                            // that SQL Server accepts as a single batch.
                            cmd.ExecuteNonQuery();
                            txt.Dispose();
                            File.Delete(path);
                            return true;
                        }

                        return false;
                    }

                    return false;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every path, including the early false returns, so the connection opened
                // at the start is always passed to Cerrar.
                ser.Cerrar(ref cnn);
            }
        }

        /// <summary>
        /// Returns the database server's current date as text in CONVERT style 103, dd/mm/yyyy, or
        /// "0" when no row can be read. The command and reader are created before the try, so an
        /// error while opening or executing reaches the caller instead of the "0" fallback.
        /// </summary>
        public string FunFechaServidor()
        {
            ser = new BD.ABD();
            cnn = ser.Abrir();
            sql = "";
            sql = "select convert(varchar(10), getdate(), 103) as valor ";
            cmd = new SqlCommand(sql, cnn);
            dr = cmd.ExecuteReader();
            try
            {
                dr.Read();
                return Conversions.ToString(dr["valor"]);
            }
            catch (Exception)
            {
                return "0";
            }
            finally
            {
                // The reader is closed before the connection is released.
                dr.Close();
                ser.Cerrar(ref cnn);
            }
        }

        /// <summary>
        /// Rounds an amount given as a string of digits by inspecting its trailing digits, with
        /// REDONDEO choosing how many. Any other REDONDEO value returns the input unchanged, and
        /// the result is always a string typed as object. The trimmed input must have at least as
        /// many characters as the digits examined, otherwise Substring throws.
        /// </summary>
        public object AjusteRedondeo(string importe, int REDONDEO)
        {
            switch (REDONDEO)
            {
                // Rounds to the nearest ten: the last digit is subtracted and, if it was 5 or
                // more, 10 is added. For example, "1237" gives 1237 - 7 + 10 = 1240 and "1234"
                // gives 1230.
                case 50:
                    {
                        if (Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 1, 1)) >= 5)
                            importe = Conversions.ToString(
                                Conversions.ToDecimal(importe) - Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 1, 1)) +
                                10);
                        else
                            importe = Conversions.ToString(
                                Conversions.ToDecimal(importe) - Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 1, 1)));
                        break;
                    }

                // Rounds to the nearest hundred using the last two digits, e.g. "1250" gives 1250
                // - 50 + 100 = 1300 and "1249" gives 1200.
                case 100:
                    {
                        if (Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 2, 2)) >= 50)
                            importe = Conversions.ToString(
                                Conversions.ToDecimal(importe) - Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 2, 2)) +
                                100);
                        else
                            importe = Conversions.ToString(
                                Conversions.ToDecimal(importe) - Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 2, 2)));
                        break;
                    }

                // Compares the last three digits with 500 and adds 1000, so it rounds to the
                // nearest thousand: "12500" gives 13000 and "12499" gives 12000.
                case 500:
                    {
                        if (Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 3, 3)) >= 500)
                            importe = Conversions.ToString(
                                Conversions.ToDecimal(importe) - Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 3, 3)) +
                                1000);
                        else
                            importe = Conversions.ToString(
                                Conversions.ToDecimal(importe) - Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 3, 3)));
                        break;
                    }

                // Compares the last four digits with 5000 and adds 10000, so it rounds to the
                // nearest ten thousand: "15000" gives 20000 and "14999" gives 10000.
                case 1000:
                    {
                        if (Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 4, 4)) >= 5000)
                            importe = Conversions.ToString(
                                Conversions.ToDecimal(importe) - Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 4, 4)) +
                                10000);
                        else
                            importe = Conversions.ToString(
                                Conversions.ToDecimal(importe) - Conversions.ToDecimal(importe.Trim().Substring(importe.Trim().Length - 4, 4)));
                        break;
                    }
            }

            return importe;
        }

        /// <summary>
        /// Inserts a dot every three characters counted from the right as a thousands separator, so
        /// "1234567" becomes "1.234.567". Null or empty input returns null, and strings shorter
        /// than four characters come back unchanged.
        /// </summary>
        public string Ponerpuntos(string _cifra)
        {
            string resultado = null;
            if (!string.IsNullOrEmpty(_cifra))
            {
                if (_cifra.Length < 4)
                {
                    resultado = _cifra;
                }
                else
                {
                    int contapos = 1;
                    int tamanocadena = _cifra.Length;
                    // i walks from the original length down to 2, and each dot is inserted to the
                    // right of the current position. Positions still to be visited on the left
                    // therefore do not shift. contapos counts steps since the last dot and
                    // triggers an insert on every third one.
                    for (int i = tamanocadena; i >= 2; i--)
                    {
                        if (contapos == 3)
                        {
                            // If the character that would sit left of the new dot is a space or a
                            // minus sign, the string built so far is returned. So "-123456" gives
                            // "-123.456" rather than "-.123.456".
                            if (_cifra[i - 2] == ' ' || _cifra[i - 2] == '-')
                            {
                                return _cifra;
                            }

                            _cifra = _cifra.Substring(0, i - 1) + "." + _cifra.Substring(i - 1, _cifra.Length - (i - 1));
                            contapos = 1;
                        }
                        else
                        {
                            contapos++;
                        }
                    }

                    resultado = _cifra;
                }
            }

            return resultado;
        }

        /// <summary>
        /// Runs the given text as is, with no parameters, and returns the first column of the first
        /// row as a string. Any exception during execution becomes "". Errors from ser.Abrir happen
        /// before the try and reach the caller.
        /// </summary>
        public string ExecuteScalar(string _consulta)
        {
            ser = new BD.ABD();
            cnn = ser.Abrir();
            sql = "";
            sql = _consulta;
            cmd = new SqlCommand(sql, cnn);
            try
            {
                return Conversions.ToString(cmd.ExecuteScalar());
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                ser.Cerrar(ref cnn);
            }
        }

        /// <summary>
        /// Parameterized counterpart of ExecuteScalar used by the lookup methods below, with the
        /// same "" fallback. A SqlParameter can belong to only one command's collection, so each
        /// caller builds new parameter objects for every call.
        /// </summary>
        private string EjecutarEscalar(string _consulta, params SqlParameter[] parametros)
        {
            ser = new BD.ABD();
            cnn = ser.Abrir();
            sql = "";
            sql = _consulta;
            cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddRange(parametros);
            try
            {
                return Conversions.ToString(cmd.ExecuteScalar());
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                ser.Cerrar(ref cnn);
            }
        }

        /// <summary>
        /// Errors reach the caller once the connection is closed.
        /// </summary>
        public void ExecuteNonQuery(string _consulta)
        {
            ser = new BD.ABD();
            cnn = ser.Abrir();
            sql = "";
            sql = _consulta;
            cmd = new SqlCommand(sql, cnn);
            try
            {
                cmd.ExecuteNonQuery();
            }
            finally
            {
                ser.Cerrar(ref cnn);
            }
        }

        public DataTable DescripcionTabla_DataTable(string nombre_campo, string nombre_tabla, string campo_buscado,
            string variable_ingresada, long codigo_empresa)
        {
            DataTable tabla = new DataTable();
            sql = "";
            sql = "SELECT RTRIM(" + nombre_campo + ") AS DESCRIPCION FROM " + nombre_tabla + " WHERE " +
                  campo_buscado + " = @VALOR AND CODEMPRESA = " +
                  Conversions.ToString(codigo_empresa) +
                  " ";
            try
            {
                // Uses the ser and cmd fields without creating them, so an earlier call must have
                // set both. The parameter collection is cleared because cmd may still hold
                // parameters from EjecutarEscalar or recuperarTimbrado.
                cnn = ser.Abrir();
                cmd.Connection = cnn;
                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@VALOR", variable_ingresada ?? "");
                da = new SqlDataAdapter(cmd);
                da.Fill(tabla);
            }
            catch (Exception)
            {
            }
            finally
            {
                ser.Cerrar(ref cnn);
            }

            return tabla;
        }

        /// <summary>
        /// Returns an open reader over the SISTEMAS row with the given code: its number,
        /// description and version, and the update timestamp as a date, as a datetime and as the
        /// raw value. The reader is opened with CommandBehavior.CloseConnection, so the caller must
        /// close it to release the connection. On error, the connection is closed and the error is
        /// rethrown as a plain Exception carrying the original text.
        /// </summary>
        public SqlDataReader FechaSistema(long Codigo_De_Sistemas, long CODEMPRESA)
        {
            // The local cmd and cnn shadow the fields, so later methods that reassign cnn do not
            // touch the connection behind the returned reader. The reader is still stored in the
            // shared dr field.
            SqlCommand cmd = new SqlCommand();
            SqlConnection cnn = new SqlConnection();
            ser.Abrir(ref cnn);
            try
            {
                sql = "";
                sql = "SELECT RTRIM(S.NUMSISTEMAS) AS NUMSISTEMAS, RTRIM(S.DESSISTEMAS) AS DESSISTEMAS, " +
                      "S.VERSION AS NROVERSION,   " +
                      "CONVERT(DATE,S.FECHAACTUALIZACION,103) AS FECHA, " +
                      "CONVERT(DATETIME,S.FECHAACTUALIZACION,103) AS HORA,  " +
                      "S.FECHAACTUALIZACION   FROM SISTEMAS S WHERE  S.CODSISTEMAS = " +
                      Conversions.ToString(Codigo_De_Sistemas) + " ";
                cmd.Connection = cnn;
                cmd.CommandText = sql;
                dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                ser.Cerrar(ref cnn);
                throw new Exception(ex.ToString());
            }

            return dr;
        }

        /// <summary>
        /// Loads identification types as Nombre/Codigo pairs, adds a "NO ASIGNADO" row with code 0,
        /// and returns the list sorted by Codigo as a copy inside a new DataSet.
        /// </summary>
        public DataSet TipoIdentificacion()
        {
            DataTable tbl = new DataTable("Table");
            cnn = ser.Abrir();
            sql = "";
            sql = "select rtrim(DESCRIPCION) as Nombre, CODIDENTIFICACION as Codigo from TIPOIDENTIFICACION  ORDER BY CODIGO";
            da = new SqlDataAdapter(sql, cnn);
            ds = new DataSet();
            da.Fill(tbl);
            DataRow fila;
            fila = tbl.NewRow();
            fila["Nombre"] = "NO ASIGNADO";
            fila["Codigo"] = "0";
            tbl.Rows.Add(fila);
            // The extra row is appended after the query's ordering, so the view is sorted and
            // materialized with ToTable to place that row by its code among the others.
            tbl.DefaultView.Sort = "Codigo";
            tbl = tbl.DefaultView.ToTable();
            ds.Tables.Add(tbl.Copy());
            ser.Cerrar(ref cnn);
            return ds;
        }

        /// <summary>
        /// Splits dt into chunks of at most maxRowCount rows, and empties dt in the process because
        /// rows are moved out of it. maxRowCount must be positive because it divides the row count.
        /// With 25 rows and 10 per chunk, max is 2 and the three passes yield 10, 10 and 5 rows.
        /// With 20 rows, the third pass finds dt empty and adds nothing, giving two chunks. An
        /// empty dt yields an empty array.
        /// </summary>
        public DataTable[] SplitDataTable(DataTable dt, int maxRowCount)
        {
            List<DataTable> dataTables = new List<DataTable>();
            int max = dt.Rows.Count / maxRowCount;
            for (int i = 0; i <= max; i++)
            {
                if (dt.Rows.Count > maxRowCount)
                {
                    // Clone copies only the schema, so each chunk starts empty with the same
                    // columns.
                    DataTable clonedtable = dt.Clone();
                    // The first row is moved each time, so the chunk keeps the original order.
                    for (int j = 0; j < maxRowCount; j++)
                    {
                        clonedtable.ImportRow(dt.Rows[0]);
                        dt.Rows.RemoveAt(0);
                    }

                    dataTables.Add(clonedtable.Copy());
                }
                else
                {
                    // Takes the remaining rows, at most maxRowCount of them. The empty check keeps
                    // an exact multiple from producing a trailing empty table.
                    if (dt.Rows.Count != 0)
                    {
                        dataTables.Add(dt.Copy());
                        dt.Rows.Clear();
                    }
                }
            }

            return dataTables.ToArray();
        }

        /// <summary>
        /// Runs a statement and returns the row count reported by ExecuteNonQuery. When it fails,
        /// it shows the full exception in a message box and returns 0. It first clears the rows of
        /// the shared dt field, so that table must already exist.
        /// </summary>
        public int GrillaControlInsertar(string consulta)
        {
            int filas = 0;
            try
            {
                dt.Rows.Clear();
                ser = new BD.ABD();
                SqlCommand cmd = new SqlCommand();
                cnn = ser.Abrir();
                sql = "";
                sql = consulta;
                cmd.Connection = cnn;
                cmd.CommandText = sql;
                filas = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Interaction.MsgBox(ex.ToString(), MsgBoxStyle.OkOnly);
            }
            finally
            {
                ser.Cerrar(ref cnn);
            }

            return filas;
        }

        /// <summary>
        /// Returns transaction types as Nombre/Codigo rows in a DataTable typed as object.
        /// </summary>
        public object TipoTransaccion()
        {
            DataTable tbl = new DataTable("Table");
            cnn = ser.Abrir();
            sql = "";
            sql = "SELECT RTRIM(DESTIPOTRANSACCION) AS Nombre, CODTIPOTRANSACCION AS Codigo FROM TIPOTRANSACCION ORDER BY CODIGO";
            da = new SqlDataAdapter(sql, cnn);
            da.Fill(tbl);
            ser.Cerrar(ref cnn);
            return tbl;
        }

        /// <summary>
        /// Reads the ELECTRONICO flag of a voucher type, treating NULL as 0. On failure
        /// ExecuteScalar returns "", which cannot be converted to Boolean; that exception, like any
        /// other, ends in false. So false means either not electronic or not determinable.
        /// </summary>
        public bool verificarelectronico(int codcomprobante)
        {
            try
            {
                return Conversions.ToBoolean(ExecuteScalar("SELECT ISNULL(ELECTRONICO,0) FROM TIPOCOMPROBANTE WHERE CODCOMPROBANTE = " + Conversions.ToString(codcomprobante) + " "));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Encodes enlace as a 1000 x 1000 QR code with no margin, as UTF-8 text without an ECI
        /// marker, and returns the rendered bitmap as JPEG bytes. The bitmap is disposed once
        /// saved, and the bytes are copied out of the memory stream.
        /// </summary>
        public byte[] GenerarQRVectorial(string enlace)
        {
            var writer = new ZXing.BarcodeWriter();
            writer.Format = ZXing.BarcodeFormat.QR_CODE;

            writer.Options = new ZXing.QrCode.QrCodeEncodingOptions
            {
                DisableECI = true,
                CharacterSet = "UTF-8",
                Width = 1000,
                Height = 1000,
                Margin = 0,
            };


            var bitMatrix = writer.Encode(enlace);
            var renderer = new ZXing.Rendering.BitmapRenderer();

            var bitmap = renderer.Render(bitMatrix, ZXing.BarcodeFormat.QR_CODE, enlace);

            var stream = new MemoryStream();
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            bitmap.Dispose();

            return stream.ToArray();
        }

        /// <summary>
        /// Produces a 1000 x 1000 PNG QR code for enlace with error correction level H, the highest
        /// QR level. It keeps the writer's default margin, unlike GenerarQRVectorial, and returns
        /// the bytes typed as object.
        /// </summary>
        public object generar(string enlace)
        {
            var br = new ZXing.BarcodeWriter();
            var encod = new ZXing.Common.EncodingOptions() { Width = 1000, Height = 1000 };
            encod.Hints.Add(ZXing.EncodeHintType.ERROR_CORRECTION, ZXing.QrCode.Internal.ErrorCorrectionLevel.H);
            br.Renderer = new ZXing.Rendering.BitmapRenderer();
            br.Options = encod;
            br.Format = ZXing.BarcodeFormat.QR_CODE;
            var ms = new MemoryStream();
            using (var bitmap = br.Write(enlace))
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

            return ms.ToArray();
        }

        /// <summary>
        /// The NOT EXISTS condition has the same value for every row. So the query counts all rows
        /// of the view when no row has the given NUMERO, and returns 0 when one does. The result is
        /// false when the number is already in the view or the view is empty, and true otherwise. A
        /// failed query returns "", which is not "0", and so also gives true.
        /// </summary>
        public bool verificarnumdevolucion(string numerodevolucion)
        {
            try
            {
                string devolucion = EjecutarEscalar("SELECT COUNT(*) FROM VISTA_PENDIENTES_DE_RESPUESTA WHERE  NOT EXISTS (SELECT 1 FROM VISTA_PENDIENTES_DE_RESPUESTA WHERE NUMERO = @NUMERO)",
                    new SqlParameter("@NUMERO", numerodevolucion ?? ""));
                if (devolucion == "0")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the NUMDEVOLUCION of the given devolution code as text, or "" when the query
        /// fails. The catch receives errors from opening the connection, which EjecutarEscalar
        /// raises outside its own try.
        /// </summary>
        public string obtenernumdevolucion(string coddevolucion)
        {
            try
            {
                return EjecutarEscalar("SELECT NUMDEVOLUCION FROM DEVOLUCION WHERE CODDEVOLUCION = @CODDEVOLUCION ",
                    new SqlParameter("@CODDEVOLUCION", coddevolucion ?? ""));
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Asks the server for 1 or 0, depending on whether the view has a row with both the given
        /// movement type and code, and converts that text to a Boolean. A failed query returns "",
        /// which cannot be converted, so it lands in the catch and returns false.
        /// </summary>
        public bool comprobarVistaPendienteRespuesta(string codigo, string tipo)
        {
            try
            {
                string sql = "IF EXISTS (SELECT 1 \r\n" + "          FROM VISTA_PENDIENTES_DE_RESPUESTA \r\n" + "          WHERE TIPOMOVIMIENTO = @TIPO and CODIGO = @CODIGO) \r\n" + "   SELECT 1 AS RESULTADO \r\n" + "ELSE \r\n" + "   SELECT 0 AS RESULTADO";
                return Conversions.ToBoolean(EjecutarEscalar(sql,
                    new SqlParameter("@TIPO", tipo ?? ""),
                    new SqlParameter("@CODIGO", codigo ?? "")));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same lookup as verificarelectronico but without a catch, so a failed or unconvertible
        /// result throws to the caller instead of returning false.
        /// </summary>
        public bool esElectronico(int codcomprobante)
        {
            bool resultado = Conversions.ToBoolean(ExecuteScalar("SELECT ISNULL(ELECTRONICO,0) FROM TIPOCOMPROBANTE WHERE CODCOMPROBANTE = " + Conversions.ToString(codcomprobante)));
            if (resultado)
                return true;
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a voucher type code to the code actually used. If the given type is flagged both
        /// electronic and sales, the batch returns the highest electronic sales code present in
        /// DETPC; otherwise it returns the given code. For example, if code 5 is electronic and
        /// sales and DETPC holds electronic sales codes 3 and 8, the result is 8, while a
        /// non-electronic code 5 returns 5. A failed query yields "", which makes the integer
        /// conversion throw to the caller.
        /// </summary>
        public int codcomprobante(int codcomprobante1)
        {
            string sql;
            sql = "DECLARE @CODCOMPROBANTE AS INT,@ELECTRONICO AS INT, @ESVENTA AS INT,@CODELECTRONICO AS INT " + "\r\n";
            sql += "SET @CODCOMPROBANTE = " + Conversions.ToString(codcomprobante1) + "\r\n";
            sql += "SET @ELECTRONICO = (SELECT ELECTRONICO FROM TIPOCOMPROBANTE WHERE CODCOMPROBANTE = @CODCOMPROBANTE) " + "\r\n";
            sql += "SET @ESVENTA = (SELECT VENTAS FROM TIPOCOMPROBANTE WHERE CODCOMPROBANTE = @CODCOMPROBANTE) " + "\r\n";
            sql += "SET @CODELECTRONICO = (SELECT MAX(D.CODCOMPROBANTE) " + "\r\n";
            sql += "                    FROM DETPC D " + "\r\n";
            sql += "                    INNER JOIN TIPOCOMPROBANTE TP ON TP.CODCOMPROBANTE = D.CODCOMPROBANTE " + "\r\n";
            sql += "                    WHERE ISNULL(TP.ELECTRONICO,0) = 1 AND ISNULL(TP.VENTAS,0) = 1 " + "\r\n";
            // The WHERE clause fixes both grouped columns to 1, so the grouping yields at most one
            // row and the subquery stays scalar.
            sql += "                    GROUP BY TP.ELECTRONICO, TP.VENTAS) " + "\r\n";
            sql += "SELECT CASE WHEN ISNULL(@ELECTRONICO,0) = 1 AND ISNULL(@ESVENTA,0) = 1 THEN " + "\r\n";
            sql += "@CODELECTRONICO ELSE @CODCOMPROBANTE END AS COMPROBANTE ";
            return Conversions.ToInteger(ExecuteScalar(sql));
        }

        /// <summary>
        /// Reads the NROTIMBRADO of the DETPC row for the given company, branch, voucher type and
        /// IP, reading NULL as 0. If no row matches, Read returns false, the indexer throws, and
        /// the method returns 0. Errors while opening or executing happen before the try and reach
        /// the caller.
        /// </summary>
        public long recuperarTimbrado(string codSucursal, string codComprobante, string ipMaq, string codigo_empresa)
        {
            ser = new BD.ABD();
            cnn = ser.Abrir();
            sql = "";
            sql = "SELECT ISNULL(NROTIMBRADO,0)AS TIMBRADO FROM DETPC WHERE CODEMPRESA = @CODEMPRESA AND CODSUCURSAL= @CODSUCURSAL AND CODCOMPROBANTE = @CODCOMPROBANTE AND IP =  @IP";
            cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@CODEMPRESA", codigo_empresa ?? "");
            cmd.Parameters.AddWithValue("@CODSUCURSAL", codSucursal ?? "");
            cmd.Parameters.AddWithValue("@CODCOMPROBANTE", codComprobante ?? "");
            cmd.Parameters.AddWithValue("@IP", ipMaq ?? "");
            // CommandTimeout is in seconds, so 3,000,000 allows roughly 34.7 days.
            cmd.CommandTimeout = 3000000;
            dr = cmd.ExecuteReader();
            try
            {
                dr.Read();
                return Conversions.ToLong(dr["TIMBRADO"]);
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                dr.Close();
                ser.Cerrar(ref cnn);
            }
        }

        public string VerificarComprobante(string codcomprobante1)
        {
            string sql;
            sql = "DECLARE @CODCOMPROBANTE AS INT,@ELECTRONICO AS INT, @ESREMISION AS INT,@CODELECTRONICO AS INT " + "\r\n";
            // SQL Server converts the string parameter to INT on assignment, so a non-numeric
            // value makes the batch fail and the method returns "".
            sql += "SET @CODCOMPROBANTE = @VALOR" + "\r\n";
            sql += "SET @ELECTRONICO = (SELECT ELECTRONICO FROM TIPOCOMPROBANTE WHERE CODCOMPROBANTE = @CODCOMPROBANTE) " + "\r\n";
            sql += "SET @ESREMISION = (SELECT REMISION FROM TIPOCOMPROBANTE WHERE CODCOMPROBANTE = @CODCOMPROBANTE) " + "\r\n";
            sql += "SET @CODELECTRONICO = (SELECT MAX(D.CODCOMPROBANTE) " + "\r\n";
            sql += "                    FROM DETPC D " + "\r\n";
            sql += "                    INNER JOIN TIPOCOMPROBANTE TP ON TP.CODCOMPROBANTE = D.CODCOMPROBANTE " + "\r\n";
            sql += "                    WHERE ISNULL(TP.ELECTRONICO,0) = 1 AND ISNULL(TP.REMISION,0) = 1 " + "\r\n";
            sql += "                    GROUP BY TP.ELECTRONICO, TP.REMISION) " + "\r\n";
            sql += "SELECT CASE WHEN ISNULL(@ELECTRONICO,0) = 1 AND ISNULL(@ESREMISION,0) = 1 THEN " + "\r\n";
            sql += "@CODELECTRONICO ELSE @CODCOMPROBANTE END AS COMPROBANTE ";
            return EjecutarEscalar(sql, new SqlParameter("@VALOR", codcomprobante1 ?? ""));
        }

        /// <summary>
        /// Returns emission reasons with CODTIPOMOTIVO 7 as Nombre/Codigo rows in a DataTable typed
        /// as object, using the ser field as already set.
        /// </summary>
        public object MotivoEmision()
        {
            DataTable tbl = new DataTable("Table");
            cnn = ser.Abrir();
            sql = "";
            sql = "select rtrim(DESMOTIVOEMISION) as Nombre, CODMOTIVOEMISION as Codigo from MOTIVOEMISION WHERE CODTIPOMOTIVO = 7 ORDER BY CODIGO";
            da = new SqlDataAdapter(sql, cnn);
            da.Fill(tbl);
            ser.Cerrar(ref cnn);
            return tbl;
        }
    }
}
