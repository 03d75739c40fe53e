// Sustituto de Microsoft SQL Server, que aquí no se puede tener: no es SQL Server. Atiende al
// SqlClient de Mono por TDS (sin TLS) en 127.0.0.1 y pasa cada sentencia a SQLite
// (Microsoft.Data.Sqlite). Traduce solo el T-SQL que envían Funcion e InsertTerminateSystem.
// Uso: SqlServer <puerto> <archivo.db> [esquema.sql]; el esquema se carga en un archivo nuevo.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Intercalacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Dictionary<int, string> Estilos = new() { [103] = "dd/MM/yyyy", [120] = "yyyy-MM-dd HH:mm:ss" };
        static readonly object Candado = new();
        static SqliteConnection bd;
        static string baseActual = "";

        public static void Main(string[] args)
        {
            bool nueva = !File.Exists(args[1]);
            bd = new SqliteConnection("Data Source=" + args[1]);
            bd.Open();
            // GETDATE returns text here, in the form yyyy-MM-dd HH:mm:ss.fff, so a bare SELECT
            // GETDATE() reaches the client as a string. SQL Server returns a datetime value.
            bd.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv));
            bd.CreateFunction("DB_NAME", () => baseActual);
            bd.CreateFunction<string, object, object, object>("CONVERTIR", Convertir);
            if (nueva && args.Length > 2)
                Ejecutar(File.ReadAllText(args[2]), NuevasVariables(), new BinaryWriter(Stream.Null), 0xFD);
            var oyente = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            oyente.Start();
            Console.WriteLine("Escuchando en 127.0.0.1:" + args[0]);
            while (true)
            {
                var cliente = oyente.AcceptTcpClient();
                new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
            }
        }

        static Dictionary<string, object> NuevasVariables() => new(StringComparer.OrdinalIgnoreCase);

        static void Atender(TcpClient cliente)
        {
            string basedatos = "";
            try
            {
                using var red = cliente.GetStream();
                byte[] datos;
                while ((datos = LeerMensaje(red, out byte tipo)) != null)
                {
                    var w = new BinaryWriter(new MemoryStream());
                    if (tipo == 0x12)
                    {
                        // PRELOGIN: VERSION y ENCRYPTION = no soportado, así el cliente no usa TLS.
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (tipo == 0x10)
                    {
                        // LOGIN7: se acepta cualquier usuario; la base es la que nombra el login.
                        basedatos = Encoding.Unicode.GetString(datos, BitConverter.ToUInt16(datos, 68), 2 * BitConverter.ToUInt16(datos, 70));
                        Entorno(w, 1, CadenaB(basedatos));
                        Entorno(w, 7, new byte[] { 5 }.Concat(Intercalacion).ToArray());
                        byte[] nombre = CadenaB("SqlServer");
                        w.Write((byte)0xAD);
                        w.Write((ushort)(9 + nombre.Length));
                        w.Write((byte)1);
                        w.Write(new byte[] { 0x74, 0, 0, 4 });
                        w.Write(nombre);
                        w.Write(new byte[] { 15, 0, 0, 0 });
                        Hecho(w, 0xFD, 0, 0, 0);
                    }
                    else if (tipo == 0x01 || tipo == 0x03)
                    {
                        // Lote SQL o RPC de sp_executesql; ambos empiezan con ALL_HEADERS.
                        bool rpc = tipo == 0x03;
                        // Batches from every connection run one at a time on the single shared
                        // SQLite connection, and baseActual is set per batch under this lock. SQL
                        // Server runs sessions concurrently, each in its own database context.
                        lock (Candado)
                        {
                            baseActual = basedatos;
                            try
                            {
                                int inicio = BitConverter.ToInt32(datos, 0);
                                var variables = NuevasVariables();
                                string lote = rpc ? LeerRpc(datos, inicio, variables)
                                    : Encoding.Unicode.GetString(datos, inicio, datos.Length - inicio);
                                Ejecutar(lote, variables, w, (byte)(rpc ? 0xFF : 0xFD));
                                Hecho(w, (byte)(rpc ? 0xFE : 0xFD), 0, 0, 0);
                            }
                            catch (Exception ex)
                            {
                                Error(w, ex.Message);
                                Hecho(w, (byte)(rpc ? 0xFE : 0xFD), 2, 0, 0);
                            }
                        }
                    }
                    else
                    {
                        // ATTENTION: se confirma la cancelación.
                        Hecho(w, 0xFD, 0x20, 0, 0);
                    }

                    Enviar(red, ((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
            }
        }

        static byte[] LeerMensaje(Stream red, out byte tipo)
        {
            var mensaje = new MemoryStream();
            var cabecera = new byte[8];
            tipo = 0;
            do
            {
                if (red.ReadAtLeast(cabecera, 8, false) < 8)
                    return null;
                tipo = cabecera[0];
                var cuerpo = new byte[(cabecera[2] << 8 | cabecera[3]) - 8];
                red.ReadExactly(cuerpo);
                mensaje.Write(cuerpo);
            } while ((cabecera[1] & 1) == 0);

            return mensaje.ToArray();
        }

        static void Enviar(Stream red, byte[] datos)
        {
            int p = 0;
            byte paquete = 1;
            do
            {
                int trozo = Math.Min(4088, datos.Length - p);
                byte estado = (byte)(p + trozo == datos.Length ? 1 : 0);
                red.Write(new byte[] { 4, estado, (byte)((trozo + 8) >> 8), (byte)(trozo + 8), 0, 0, paquete++, 0 });
                red.Write(datos, p, trozo);
                p += trozo;
            } while (p < datos.Length);
        }

        /// <summary>
        /// Lee un RPC de sp_executesql: devuelve la sentencia y pone los parámetros, que llegan
        /// como NVARCHAR, en variables.
        /// </summary>
        static string LeerRpc(byte[] d, int p, Dictionary<string, object> variables)
        {
            p += BitConverter.ToUInt16(d, p) == 0xFFFF ? 4 : 2 + 2 * BitConverter.ToUInt16(d, p);
            p += 2;
            var valores = new List<object>();
            while (p < d.Length)
            {
                string nombre = Encoding.Unicode.GetString(d, p + 1, 2 * d[p]);
                p += 2 + 2 * d[p];
                // Only NVARCHAR parameters are read here. Any other type ends the batch with an
                // error, while SQL Server accepts parameters of every type.
                if (d[p] != 0xE7)
                    throw new NotSupportedException("Tipo de parámetro no soportado: 0x" + d[p].ToString("X2"));
                bool plp = BitConverter.ToUInt16(d, p + 1) == 0xFFFF;
                p += 8;
                object valor = DBNull.Value;
                if (plp)
                {
                    bool nulo = BitConverter.ToUInt64(d, p) == ulong.MaxValue;
                    p += 8;
                    if (!nulo)
                    {
                        // Trozos con su largo, hasta uno de largo 0.
                        var texto = new MemoryStream();
                        int trozo;
                        for (; (trozo = BitConverter.ToInt32(d, p)) != 0; p += 4 + trozo)
                            texto.Write(d, p + 4, trozo);
                        p += 4;
                        valor = Encoding.Unicode.GetString(texto.ToArray());
                    }
                }
                else
                {
                    int largo = BitConverter.ToUInt16(d, p);
                    p += 2;
                    if (largo != 0xFFFF)
                    {
                        valor = Encoding.Unicode.GetString(d, p, largo);
                        p += largo;
                    }
                }

                // Los dos primeros son la sentencia y la declaración de los parámetros.
                if (valores.Count >= 2)
                    variables[nombre] = valor;
                valores.Add(valor);
            }

            return (string)valores[0];
        }

        /// <summary>
        /// Corre un lote de T-SQL: DECLARE y SET guardan variables, IF EXISTS ... ELSE elige la
        /// sentencia siguiente, y las demás sentencias van a SQLite con sus resultados.
        /// </summary>
        static void Ejecutar(string lote, Dictionary<string, object> variables, BinaryWriter w, byte hecho)
        {
            var tipos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool saltar = false, condicion = false;
            foreach (string sentencia in Separar(lote))
            {
                string s = sentencia;
                Match m = Regex.Match(s, @"^ELSE\b\s*", Opciones);
                if (m.Success)
                {
                    saltar = condicion;
                    s = s.Substring(m.Length);
                    if (s == "")
                        continue;
                }

                if (saltar)
                {
                    saltar = false;
                }
                else if ((m = Regex.Match(s, @"^IF\s+(.+)$", Opciones)).Success)
                {
                    condicion = Convert.ToInt64(Valor("CASE WHEN " + m.Groups[1].Value + " THEN 1 ELSE 0 END", variables)) == 1;
                    saltar = !condicion;
                }
                else if ((m = Regex.Match(s, @"^DECLARE\s+(.+)$", Opciones)).Success)
                {
                    foreach (Match v in Regex.Matches(m.Groups[1].Value, @"(@\w+)\s+(?:AS\s+)?(\w+(?:\s*\([^)]*\))?)", Opciones))
                    {
                        variables[v.Groups[1].Value] = DBNull.Value;
                        tipos[v.Groups[1].Value] = v.Groups[2].Value;
                    }
                }
                else if ((m = Regex.Match(s, @"^SET\s+(@\w+)\s*=\s*(.+)$", Opciones)).Success)
                {
                    // El valor toma el tipo declarado, como en SQL Server.
                    string expresion = m.Groups[2].Value;
                    if (tipos.TryGetValue(m.Groups[1].Value, out string tipo))
                        expresion = "CAST((" + expresion + ") AS " + tipo + ")";
                    variables[m.Groups[1].Value] = Valor(expresion, variables);
                }
                else
                {
                    Consulta(s, variables, w, hecho);
                }
            }
        }

        /// <summary>
        /// Separa las sentencias en ';' o en un salto de línea seguido de otra sentencia, fuera de
        /// comillas y paréntesis.
        /// </summary>
        static List<string> Separar(string lote)
        {
            var sentencias = new List<string>();
            var inicio = new Regex(@"\G\s*(DECLARE|SET|SELECT|INSERT|UPDATE|DELETE|IF|ELSE|CREATE|DROP)\b", RegexOptions.IgnoreCase);
            var actual = new StringBuilder();
            bool comillas = false;
            int nivel = 0;
            for (int i = 0; i <= lote.Length; i++)
            {
                // El final del lote cierra la última sentencia.
                char c = i < lote.Length ? lote[i] : ';';
                if (c == '\'')
                    comillas = !comillas;
                if (!comillas)
                    nivel += c == '(' ? 1 : c == ')' ? -1 : 0;
                if (i == lote.Length || !comillas && nivel == 0 && (c == ';' || c == '\n' && inicio.IsMatch(lote, i + 1)))
                {
                    if (actual.ToString().Trim() != "")
                        sentencias.Add(actual.ToString().Trim());
                    actual.Clear();
                }
                else
                {
                    actual.Append(c);
                }
            }

            return sentencias;
        }

        /// <summary>
        /// Lleva a SQLite lo que difiere fuera de las comillas: ISNULL, CONVERT con tipo y estilo,
        /// y el '+' junto a un texto entre comillas, que une cadenas.
        /// </summary>
        static string Traducir(string sql)
        {
            string[] partes = Regex.Split(sql, @"('(?:[^']|'')*')");
            for (int i = 0; i < partes.Length; i += 2)
            {
                string p = partes[i];
                if (i > 0)
                    p = Regex.Replace(p, @"^\s*\+", "||");
                if (i < partes.Length - 1)
                    p = Regex.Replace(p, @"\+\s*$", "||");
                p = Regex.Replace(p, @"\bISNULL\s*\(", "IFNULL(", Opciones);
                partes[i] = Regex.Replace(p, @"\bCONVERT\s*\(\s*(\w+)\s*(\(\s*\d+\s*\))?\s*,", "CONVERTIR('$1',", Opciones);
            }

            return string.Concat(partes);
        }

        static SqliteCommand Comando(string sql, Dictionary<string, object> variables)
        {
            var cmd = bd.CreateCommand();
            cmd.CommandText = Traducir(sql);
            foreach (string nombre in Regex.Matches(cmd.CommandText, @"@\w+").Select(x => x.Value).Distinct())
                if (variables.TryGetValue(nombre, out object valor))
                    cmd.Parameters.AddWithValue(nombre, valor);
            return cmd;
        }

        static object Valor(string expresion, Dictionary<string, object> variables)
        {
            using var cmd = Comando("SELECT " + expresion, variables);
            return cmd.ExecuteScalar() ?? DBNull.Value;
        }

        /// <summary>
        /// CONVERT(tipo, valor, estilo): VARCHAR da el texto del estilo 103 o 120; DATE y DATETIME
        /// viajan dentro de SQLite como BLOB con los ticks, y salen como DateTime.
        /// </summary>
        static object Convertir(string tipo, object valor, object estilo)
        {
            if (valor == null || valor is DBNull)
                return null;
            // Only styles 103 and 120 are known. Any other style throws here, while SQL Server
            // accepts many more.
            string formato = Estilos[Convert.ToInt32(estilo)];
            DateTime fecha = valor is string s && DateTime.TryParseExact(s, formato, Inv, DateTimeStyles.None, out DateTime f) ? f : Fecha(valor);
            switch (tipo.ToUpperInvariant())
            {
                case "DATE":
                    return BitConverter.GetBytes(fecha.Date.Ticks);
                case "DATETIME":
                    return BitConverter.GetBytes(fecha.Ticks);
                default:
                    return fecha.ToString(formato, Inv);
            }
        }

        static DateTime Fecha(object valor) =>
            valor is byte[] b ? new DateTime(BitConverter.ToInt64(b, 0)) : DateTime.Parse(Convert.ToString(valor, Inv), Inv);

        /// <summary>
        /// Corre una sentencia en SQLite y escribe sus filas (COLMETADATA y ROW) o las filas
        /// afectadas (DONE).
        /// </summary>
        static void Consulta(string sentencia, Dictionary<string, object> variables, BinaryWriter w, byte hecho)
        {
            using var cmd = Comando(sentencia, variables);
            using var lector = cmd.ExecuteReader();
            int n = lector.FieldCount;
            if (n == 0)
            {
                Hecho(w, hecho, 0x11, 0, Math.Max(0, lector.RecordsAffected));
                return;
            }

            string[] declarados = Enumerable.Range(0, n).Select(lector.GetDataTypeName).ToArray();
            var filas = new List<object[]>();
            while (lector.Read())
            {
                var fila = new object[n];
                lector.GetValues(fila);
                filas.Add(fila);
            }

            w.Write((byte)0x81);
            w.Write((ushort)n);
            var tipos = new char[n];
            for (int c = 0; c < n; c++)
            {
                tipos[c] = Tipo(declarados[c], filas.Select(f => f[c]).Where(v => v is not DBNull).ToList());
                w.Write(0u);
                w.Write((ushort)1);
                switch (tipos[c])
                {
                    // Integers go out as 8-byte INTN, which SqlClient reads as Int64 even for an
                    // INT column, whereas SQL Server sends INT as 4 bytes read as Int32. Real
                    // numbers likewise go out as FLOAT and text as NVARCHAR, whatever the declared
                    // type.
                    case 'i': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                    case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                    case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                    default:
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(Intercalacion);
                        break;
                }

                // SQL Server no da nombre a una expresión sin alias.
                string nombre = lector.GetName(c);
                w.Write(CadenaB(Regex.IsMatch(nombre, @"^\w+$") ? nombre : ""));
            }

            foreach (object[] fila in filas)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < n; c++)
                    EscribirValor(w, tipos[c], fila[c]);
            }

            Hecho(w, hecho, 0x11, 0xC1, filas.Count);
        }

        /// <summary>
        /// El tipo de SQL Server de una columna: BIT y DATE/DATETIME por el tipo declarado; si no,
        /// por los valores: texto, número real o entero.
        /// </summary>
        static char Tipo(string declarado, List<object> valores)
        {
            declarado = declarado.ToUpperInvariant();
            if (declarado.Contains("BIT"))
                return 'b';
            if (declarado.Contains("DATE") || valores.Any(v => v is byte[]))
                return 'd';
            if (valores.Any(v => v is string))
                return 's';
            if (valores.Any(v => v is double))
                return 'f';
            // A column with no non-null values whose declared type names no INT, NUM or DEC is
            // sent as NVARCHAR. SQL Server would report its real type.
            return valores.Count > 0 || Regex.IsMatch(declarado, "INT|NUM|DEC") ? 'i' : 's';
        }

        static void EscribirValor(BinaryWriter w, char tipo, object v)
        {
            if (v is DBNull)
            {
                if (tipo == 's')
                    w.Write((ushort)0xFFFF);
                else
                    w.Write((byte)0);
                return;
            }

            switch (tipo)
            {
                case 'i':
                    w.Write((byte)8);
                    w.Write(Convert.ToInt64(v));
                    break;
                case 'f':
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(v));
                    break;
                case 'b':
                    w.Write((byte)1);
                    w.Write((byte)(Convert.ToInt64(v) != 0 ? 1 : 0));
                    break;
                case 'd':
                    // Días desde 1900-01-01 y trescientosavos de segundo.
                    DateTime f = Fecha(v);
                    w.Write((byte)8);
                    w.Write((f.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)(f.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                    break;
                default:
                    byte[] texto = Encoding.Unicode.GetBytes(Convert.ToString(v, Inv));
                    w.Write((ushort)texto.Length);
                    w.Write(texto);
                    break;
            }
        }

        static byte[] CadenaB(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

        static void Entorno(BinaryWriter w, byte tipo, byte[] nuevo)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(nuevo.Length + 2));
            w.Write(tipo);
            w.Write(nuevo);
            w.Write((byte)0);
        }

        static void Hecho(BinaryWriter w, byte token, ushort estado, ushort comando, long filas)
        {
            w.Write(token);
            w.Write(estado);
            w.Write(comando);
            w.Write(filas);
        }

        static void Error(BinaryWriter w, string mensaje)
        {
            byte[] texto = Encoding.Unicode.GetBytes(mensaje);
            byte[] servidor = CadenaB("SqlServer");
            w.Write((byte)0xAA);
            w.Write((ushort)(13 + texto.Length + servidor.Length));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)mensaje.Length);
            w.Write(texto);
            w.Write(servidor);
            w.Write((byte)0);
            w.Write(1);
        }
    }
}
