using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;

// Seeds the Lince database through the DSN in T-SQL, runs procesalince as its users do and reads back what it wrote.
static class Lince
{
    /// <summary>
    /// The user here is the one the connection count in the tests looks for in pg_stat_activity.
    /// </summary>
    const string Dsn = "Dsn=LinceSQLServer;uid=linceweb";
    /// <summary>
    /// Every table Base empties before seeding. Rows in a table left out of this list would carry
    /// over from one test to the next.
    /// </summary>
    static readonly string[] Tablas = { "tblregistros", "tbltimbradasadicionales", "tblpersonal", "tblpermisos", "tblconceptos",
        "tblparcontasist", "tblresumen_gen", "tblresumen", "tblredondeominutos", "tblgrupohorario", "tblhorariosgrupo",
        "tblcalendariodiario", "tblcalendario", "tblterminales", "tblhorarios", "tblitemhorario", "tblfestivos",
        "tblsoljustatrasos", "tblhorasextras" };

    /// <summary>
    /// Each call opens a connection of its own. The text goes to the server as it is, so several
    /// statements joined by ';' run in one call.
    /// </summary>
    public static void Sql(string sql)
    {
        using var cn = new OdbcConnection(Dsn);
        cn.Open();
        new OdbcCommand(sql, cn).ExecuteNonQuery();
    }

    // each row as its values joined by spaces: times as 09:00:00, dates as 2026-01-05, datetimes as 2026-01-05 08:00
    public static List<string> Filas(string sql)
    {
        using var cn = new OdbcConnection(Dsn);
        cn.Open();
        using var reader = new OdbcCommand(sql, cn).ExecuteReader();
        var filas = new List<string>();
        while (reader.Read())
            filas.Add(string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i] switch
            {
                DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm"),
                object v => Convert.ToString(v, CultureInfo.InvariantCulture)
            })));
        return filas;
    }

    /// <summary>
    /// Single throws unless the query returns exactly one row, so every check made through Fila
    /// also checks the row count.
    /// </summary>
    public static string Fila(string sql) => Filas(sql).Single();

    // an empty database but for the clock terminal R1 and group 1: schedule 1, 08:00-17:00 Monday to Friday
    public static void Base()
    {
        // tblparcontasist is emptied here too, so its only row is inserted again on the next line.
        Sql(string.Join(";", Tablas.Select(t => "delete from " + t)));
        // Timbradas always punches at R1, so R1 must exist with calcula set.
        Sql("insert into tblparcontasist (tolatrasos) values ('00:05'); insert into tblterminales (codigo, calcula) values ('R1', 1)");
        Horario(1, "08:00", "17:00");
        // Schedule 1 and group 1 are what Empleado uses by default.
        Grupo(1, 1);
    }

    // schedule id: one entry and exit on the given weekdays (1 = Monday), punches looked for from 3 h before the entry for 20 h
    public static void Horario(int id, string entrada, string salida, string dias = "12345", string maximos = "'00:00', '00:00', '00:00', '00:00'")
    {
        // maximos fills the four tiempomaximo columns in order: normales, nocturnas,
        // suplementarias, extraordinarias.
        Sql("insert into tblhorarios (id, toleranciaatrasos, timbradasintermediasvariables, horasextrasendescanso, tiempomaximonormales, " +
            "tiempomaximonocturnas, tiempomaximosuplementarias, tiempomaximoextraordinarias, quitacolentrada, quitacolsalida) " +
            $"values ({id}, '00:10', 0, 0, {maximos}, 0, 0)");
        var e = TimeSpan.Parse(entrada);
        // dia goes in unquoted, so dias holds digits only. numerohoras is exit minus entry and
        // horainicio is entry minus 3 h, so 08:00-17:00 gives 09:00 and 05:00. hh prints neither
        // sign nor days, so both spans must fall within 0 to 24 h.
        foreach (char dia in dias)
            Sql("insert into tblitemhorario (hocodigo, dia, numerohoras, esnocturna, horainicio, duracionjornada, numerotimbradas, entrada1, salida1) " +
                $"values ({id}, {dia}, '{TimeSpan.Parse(salida) - e:hh\\:mm}', 0, '{e - TimeSpan.FromHours(3):hh\\:mm}', '20:00', 2, '{entrada}', '{salida}')");
    }

    public static void Grupo(int id, params int[] horarios)
    {
        // A group with more than one schedule is marked rotating, and each of its schedules gets
        // numdiasaplihorrot 7.
        Sql($"insert into tblgrupohorario (id, rotativo) values ({id}, {(horarios.Length > 1 ? 1 : 0)})");
        foreach (int h in horarios)
            Sql($"insert into tblhorariosgrupo (grcodigo, hocodigo, numdiasaplihorrot) values ({id}, {h}, 7)");
    }

    // employee id, card T<id>, named Nombre<id> Apellido<id>
    public static void Empleado(int id, int grupo = 1, int lucodigo = 1)
    {
        // tarjeta T<id> is the card that Timbradas punches with.
        Sql("insert into tblpersonal (id, nombres, apellidos, tarjeta, tarjetac, situacion, lucodigo, grcodigo, fecaplihorrot, timbra, " +
            "colchonentrada, colchonsalida, atrasosintermedios, sepagasuplementarias, sepagaextraordinarias, topesuplementarias, topeextraordinarias) " +
            $"values ({id}, 'Nombre{id}', 'Apellido{id}', 'T{id}', 'T{id}', 1, {lucodigo}, {grupo}, '2026-01-01', 1, '00:00', '00:00', 1, 1, 1, '00:00', '00:00')");
    }

    // clock punches at R1, each "yyyyMMdd hhmm"
    public static void Timbradas(int id, params string[] timbradas)
    {
        // t[..8] is the date and t[9..] the time, skipping the space. "20260105 0800" gives
        // '20260105' and '0800'. A string shorter than 9 characters throws.
        foreach (string t in timbradas)
            Sql($"insert into tblregistros (mptarjeta, fechatxt, horatxt, terminal) values ('T{id}', '{t[..8]}', '{t[9..]}', 'R1')");
    }

    public static (int codigo, string salida, string log) Procesar(params string[] args) => Procesar(false, args);

    public static (int codigo, string salida, string log) ProcesarSinDsn(params string[] args) => Procesar(true, args);

    // runs the built program in a folder of its own, for two minutes at most; sinDsn points unixODBC at that empty folder
    static (int codigo, string salida, string log) Procesar(bool sinDsn, string[] args)
    {
        // Each run gets a fresh working folder. The program writes its log*.txt there, so logs
        // from separate runs never mix.
        string dir = Directory.CreateTempSubdirectory("procesalince").FullName;
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "procesalince.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        // With both variables pointing at the empty folder, unixODBC finds no DSN.
        if (sinDsn) psi.Environment["ODBCSYSINI"] = psi.Environment["ODBCINI"] = dir;
        using var p = Process.Start(psi);
        // Output is read while the program runs, so a full pipe cannot stall it during the wait.
        var salida = p.StandardOutput.ReadToEndAsync();
        // Kill(true) ends the whole process tree. The wait after it also lets redirected output
        // finish before ExitCode and Result are read.
        if (!p.WaitForExit(TimeSpan.FromMinutes(2))) p.Kill(true);
        p.WaitForExit();
        string log = string.Join("", Directory.GetFiles(dir, "log*.txt").Select(File.ReadAllText));
        Directory.Delete(dir, true);
        return (p.ExitCode, salida.Result, log);
    }
}
