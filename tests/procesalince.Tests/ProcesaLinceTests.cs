/*
 * End-to-end tests for procesalince. Each test clears and seeds the shared database through
 * Lince's helpers, starts the built program with a filter, a start date, an end date and a maximum
 * employee count, then reads the written tables back as space-joined rows. Expected strings follow
 * the formatting in Lince.Filas. Parallel runs are disabled because every test deletes and
 * rewrites the same tables.
 */
using System.Globalization;
using Xunit;
using static Lince;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test seeds the one database from empty (Lince.Base) and runs the built program as a process.
public class ProcesaLinceTests
{
    /// <summary>
    /// Dates as yyyyMMdd, used both as program arguments and as the prefix of "yyyyMMdd hhmm"
    /// punches; 2026-01-05 is a Monday, which is weekday 1 in Horario.
    /// </summary>
    const string Lunes = "20260105", Martes = "20260106";

    /// <summary>
    /// Fila demands exactly one row, so a missing or duplicated summary for that employee and day
    /// fails the test.
    /// </summary>
    static string Resumen(string columnas, int mpcodigo, string fecha = "2026-01-05") =>
        Fila($"select {columnas} from tblresumen where mpcodigo = {mpcodigo} and fecha = '{fecha}'");

    [Fact]
    public void ProcesaElPeriodoDeLosEmpleadosConHorarioFijo()
    {
        Base();
        Empleado(1);
        Empleado(2);
        Timbradas(1, Lunes + " 0800", Lunes + " 1700", Martes + " 0800", Martes + " 1700");
        Timbradas(2, Lunes + " 0800", Lunes + " 1600");
        // the first row saved fails once as a deadlock victim (in the stand-in's PostgreSQL), and calchoras tries again
        Sql("drop sequence if exists deadlock; create sequence deadlock; create or replace function simula_deadlock() returns trigger language plpgsql as " +
            "'begin if nextval(''deadlock'') = 1 then raise exception ''deadlock detected'' using errcode = ''40P01''; end if; return new; end'; " +
            "drop trigger if exists simula_deadlock on tblresumen; create trigger simula_deadlock before insert on tblresumen for each row execute function simula_deadlock()");

        // The arguments are the employee filter, start date, end date and maximum count; here "*"
        // selects every employee.
        var (codigo, salida, _) = Procesar("*", Lunes, Martes, "10");
        // Base only deletes rows, so a trigger left in place would fail every later insert into
        // tblresumen.
        Sql("drop trigger simula_deadlock on tblresumen");

        // An exit code of 1 marks a completed run; the output is passed as the message so a
        // failure shows it.
        Assert.True(codigo == 1, salida);
        Assert.Contains("Apellido1 Nombre1", salida);
        Assert.Contains("Apellido2 Nombre2", salida);
        Assert.Contains("Se realizó el procesamiento.", salida);
        // The run still completes, and the error message from calchoras appears in the output
        // alongside the success line.
        Assert.Contains("Se produce en calchoras: ", salida);
        // Employee 1 worked 08:00-17:00 on both days, giving 9 h against 9 h expected. Employee 2
        // left at 16:00 on Monday, so 8 h worked and 1 h missing. Queries stop at Tuesday because
        // the program also writes rows past the end date.
        Assert.Equal(new[] { "1 2026-01-05 09:00:00 09:00:00 09:00:00 00:00:00", "1 2026-01-06 09:00:00 09:00:00 09:00:00 00:00:00",
            "2 2026-01-05 08:00:00 08:00:00 09:00:00 01:00:00", "2 2026-01-06 00:00:00 00:00:00 00:00:00 00:00:00" },
            Filas("select mpcodigo, fecha, totalhoras, horasnormales, tiempoesperado, horasfalta from tblresumen where fecha <= '2026-01-06' order by mpcodigo, fecha"));
        // numtimbradas counts the punches of each day, so employee 2's Tuesday without punches
        // shows 0.
        Assert.Equal(new[] { "1 2026-01-05 2", "1 2026-01-06 2", "2 2026-01-05 2", "2 2026-01-06 0" },
            Filas("select mpcodigo, fecha, numtimbradas from tblresumen_gen where fecha <= '2026-01-06' order by mpcodigo, fecha"));

        // a deadlock on every attempt ends the run as failed once the retries are spent
        Sql("create or replace function siempre_deadlock() returns trigger language plpgsql as " +
            "'begin raise exception ''deadlock detected'' using errcode = ''40P01''; end'; " +
            "create trigger siempre_deadlock before insert on tblresumen_gen for each row execute function siempre_deadlock()");
        (codigo, salida, _) = Procesar("*", Lunes, Lunes, "10");
        // The trigger is dropped at once for the same reason as the first one.
        Sql("drop trigger siempre_deadlock on tblresumen_gen");

        // Exit code 0 and no success line mark the failed run.
        Assert.True(codigo == 0, salida);
        Assert.DoesNotContain("Se realizó el procesamiento.", salida);
    }

    [Fact]
    public void UnGrupoRotativoTomaCadaDiaElHorarioMasCercanoALaPrimeraTimbrada()
    {
        Base();
        Horario(2, "06:00", "14:00");
        Horario(3, "14:00", "22:00");
        // Two schedules make group 2 rotating. Each one's punch window starts 3 h before its
        // entry: 03:00 for schedule 2 and 11:00 for schedule 3.
        Grupo(2, 2, 3);
        Empleado(1, grupo: 2);
        Timbradas(1, Lunes + " 0600", Lunes + " 1400", Martes + " 1400", Martes + " 2200");

        // Monday's first punch at 06:00 matches schedule 2 and Tuesday's 14:00 matches schedule 3,
        // each giving 8 h with no lateness.
        Procesar("*", Lunes, Martes, "10");

        Assert.Equal(new[] { "2026-01-05 2 08:00:00 0", "2026-01-06 3 08:00:00 0" },
            Filas("select fecha, hocodigo, horasnormales, hayatraso from tblresumen where fecha <= '2026-01-06' order by fecha"));
    }

    [Fact]
    public void ElFiltroYLaCantidadMaximaEligenLosEmpleados()
    {
        Base();
        Empleado(1);
        Empleado(2);
        Empleado(3);

        // The filter removes employee 1 and the maximum of 1 leaves only employee 2 out of 2 and
        // 3.
        var (_, salida, _) = Procesar("id<>1", Lunes, Lunes, "1");

        Assert.Contains("Apellido2 Nombre2", salida);
        Assert.DoesNotContain("Apellido1", salida);
        Assert.DoesNotContain("Apellido3", salida);
        Assert.Equal(new[] { "2" }, Filas("select distinct mpcodigo from tblresumen"));

        // each employee processed gives its connection back: 40 of them never hold more than a few at once
        for (int id = 4; id <= 43; id++) Empleado(id);
        // The run goes on a background task so this thread can keep sampling sessions while it
        // works.
        var proceso = Task.Run(() => Procesar("*", Lunes, Lunes, "100"));
        int conexiones = 0;
        while (!proceso.IsCompleted)
            conexiones = Math.Max(conexiones, int.Parse(Fila("select count(*) from pg_stat_activity where usename = 'linceweb'")));
        // All 43 employees fit under the maximum of 100, so the last one must appear in the
        // output.
        Assert.Contains("Apellido43 Nombre43", proceso.Result.salida);
        Assert.InRange(conexiones, 1, 8);
    }

    [Fact]
    public void LasTimbradasDelRelojRecibenFechaHoraYEmpleado()
    {
        Base();
        Empleado(1);
        Timbradas(1, Lunes + " 0800", Lunes + " 1700");

        // Processing builds fechahora from fechatxt and horatxt, finds the employee through card
        // T1 and marks each punch processed.
        Procesar("*", Lunes, Lunes, "10");

        Assert.Equal(new[] { "2026-01-05 08:00 True 1", "2026-01-05 17:00 True 1" },
            Filas("select fechahora, esprocesado, mpcodigo from tblregistros order by fechahora"));
    }

    [Fact]
    public void UnaTimbradaAdicionalAutorizadaCierraElDia()
    {
        Base();
        Sql("insert into tblterminales (codigo, calcula) values ('TA', 1)");
        Empleado(1);
        Timbradas(1, Lunes + " 0800");
        // Only the authorized 17:00 entry should become a punch. The 18:00 one would make Fila see
        // two TA rows and fail.
        Sql("insert into tbltimbradasadicionales (mpcodigo, fecha, hora, autorizado) values (1, '2026-01-05', '17:00', 1), (1, '2026-01-05', '18:00', 0)");

        Procesar("*", Lunes, Lunes, "10");

        Assert.Equal("2026-01-05 17:00 True T1", Fila("select fechahora, esadicional, mptarjeta from tblregistros where terminal = 'TA'"));
        // The 08:00 punch plus the added 17:00 one make two punches and a full 9 h day, so it is
        // not an absence.
        Assert.Equal("2 09:00:00 False", Resumen("numtimbradas, horasnormales, esfalta", 1));
        Assert.Equal("1", Fila("select numtimbradaadicional from tblresumen_gen where fecha = '2026-01-05'"));
    }

    [Fact]
    public void UnPermisoAutorizadoJustificaSuTiempo()
    {
        Base();
        // concept 2 has no sigla
        Sql("insert into tblconceptos (id, sigla, cargatimbradas) values (1, 'PER', 0), (2, NULL, 0)");
        Empleado(1);
        Timbradas(1, Lunes + " 0800", Lunes + " 1400");
        Sql("insert into tblpermisos (mpcodigo, cpcodigo, fechainicial, fechafinal, horainicial, horafinal, autorizado) " +
            "values (1, 1, '2026-01-05', '2026-01-05', '14:00', '17:00', 1)");

        Procesar("*", Lunes, Lunes, "10");

        // The authorized permission becomes two punches at its start and end, with the concept's
        // sigla as the terminal.
        Assert.Equal(new[] { "2026-01-05 14:00 PER", "2026-01-05 17:00 PER" },
            Filas("select fechahora, terminal from tblregistros where espermiso = 1 order by fechahora"));
        Assert.Equal("03:00:00 3.000000", Fila("select tiempo, tiempod from tblpermisos"));
        // Worked time 08:00-14:00 is 6 h; the 3 h justified bring normal hours to the full 9 h
        // with nothing missing.
        Assert.Equal("03:00:00 09:00:00 00:00:00 False", Resumen("tiempojustificado, horasnormales, horasfalta, esfalta", 1));
    }

    [Fact]
    public void ElRedondeoDeMinutosSoloTocaLasHorasALasQueSeAplica()
    {
        Base();
        Empleado(1);
        Timbradas(1, Lunes + " 0825", Lunes + " 1700", Martes + " 0800", Martes + " 1725");
        // Minutes 20 to 40 of an amount are rounded to 30, and only normal hours have the apply
        // flag set.
        Sql("insert into tblredondeominutos (desde, hasta, redondeo, aplicahorasnormales, aplicahorasnocturnas, aplicahorassuplementarias, " +
            "aplicahorasextraordinarias) values (20, 40, 30, 1, 0, 0, 0)");

        Procesar("*", Lunes, Martes, "10");

        // Monday 08:25-17:00 totals 8:35; its minutes, 35, fall within 20-40, so normal hours
        // become 8:30, or 8.5 in decimals, while the total keeps 8:35.
        Assert.Equal("08:30:00 08:35:00 8.500000", Resumen("horasnormales, totalhoras, horasnormalesd", 1));
        // Tuesday's 25 supplementary minutes are inside the range but stay 0:25, because rounding
        // is not applied to supplementary hours.
        Assert.Equal("09:00:00 00:25:00", Resumen("horasnormales, horassuplementarias", 1, "2026-01-06"));
    }

    [Fact]
    public void LasColumnasDecimalesTienenSusHorasEnHoras()
    {
        Base();
        Empleado(1);
        Timbradas(1, Lunes + " 0820", Lunes + " 1730");

        Procesar("*", Lunes, Lunes, "10");

        // The two column lists are paired by position (horasfalta with tiempofaltad, and so on),
        // so both must keep the same order.
        string[] horas = Resumen("totalhoras, tiempotrabajo, tiempoesperado, horasfalta, horasnormales, horasnocturnas, horasnocturnaspaga, " +
            "horassuplementarias, horassuplementariaspaga, horasextraordinarias, horasextraordinariaspaga, tiempoatraso, tiempojustificadoatraso, " +
            "tiempojustificado", 1).Split(' ');
        string[] decimales = Resumen("totalhorasd, tiempotrabajod, tiempoesperadod, tiempofaltad, horasnormalesd, horasnocturnasd, " +
            "horasnocturnaspagad, horassuplementariasd, horassuplementariaspagad, horasextraordinariasd, horasextraordinariaspagad, tiempoatrasod, " +
            "tiempojustificadoatrasod, tiempojustificadod", 1).Split(' ');
        // Entry at 08:20 and exit at 17:30 give a total of 9:10, normal 9:00, supplementary 0:10
        // and lateness 0:20.
        Assert.Equal("09:10:00 09:00:00 00:10:00 00:20:00", string.Join(" ", horas[0], horas[4], horas[7], horas[11]));
        // Each decimal column must equal its time in hours to six places; for example, 09:10
        // becomes 9.166667.
        Assert.Equal(horas.Select(h => TimeSpan.Parse(h).TotalHours.ToString("0.000000", CultureInfo.InvariantCulture)), decimales);
    }

    [Fact]
    public void SinTodosLosParametrosMuestraElUso()
    {
        // Both no arguments at all and three of the four arguments must stop with the usage text,
        // so no seeding is needed.
        foreach (string[] args in new[] { new string[0], new[] { "*", Lunes, Martes } })
        {
            var (codigo, salida, log) = Procesar(args);

            Assert.Equal(0, codigo);
            Assert.Contains("Uso: procesalince <string> <string> <string> <string>", salida);
            Assert.Contains("Ingrese los parámetros de procesamiento, o no están todos", log);
        }
    }

    [Fact]
    public void UnaFechaFinalAnteriorALaInicialNoProcesaNada()
    {
        Base();
        Empleado(1);
        Timbradas(1, Lunes + " 0800");

        var (codigo, salida, _) = Procesar("*", Martes, Lunes, "10");

        Assert.Equal(0, codigo);
        Assert.Contains("El valor de la fecha final no puede ser menor a la inicial", salida);
        // Nothing is summarized, and Monday's punch is not marked processed.
        Assert.Equal("0 0", Fila("select (select count(*) from tblresumen), (select count(*) from tblregistros where esprocesado = 1)"));
    }

    [Fact]
    public void ElLogRecibeElInicioLosEmpleadosYLosErrores()
    {
        Base();
        Empleado(1);

        string log = Procesar("*", Lunes, Lunes, "10").log;

        string[] lineas = log.Split('\n');
        // The log's first line is the start time, written in a format that parses under en-US.
        var inicio = DateTime.Parse(lineas[0], new CultureInfo("en-US"));
        Assert.InRange(DateTime.Now - inicio, TimeSpan.Zero, TimeSpan.FromMinutes(5));
        // TrimEnd removes a '\r' left by splitting on '\n'.
        Assert.Equal("Apellido1 Nombre1", lineas[1].TrimEnd());

        // With ODBCSYSINI and ODBCINI pointing at the empty run folder, unixODBC cannot resolve
        // the DSN, and its error is written to the log.
        var (codigo, _, error) = ProcesarSinDsn("*", Lunes, Lunes, "10");
        Assert.Equal(0, codigo);
        Assert.Contains("Data source name not found", error);
    }

    [Fact]
    public void ElAtrasoCuentaPasadaLaToleranciaDelHorario()
    {
        Base();
        Empleado(1);
        Timbradas(1, Lunes + " 0809", Lunes + " 1700", Martes + " 0811", Martes + " 1700");
        // employee 2: entries at 08:00, 11:00 and 14:00, back late from the second break only
        Horario(2, "08:00", "17:00");
        Grupo(2, 2);
        Sql("update tblitemhorario set numerotimbradas = 6, salida1 = '10:00', entrada2 = '11:00', salida2 = '13:00', entrada3 = '14:00', salida3 = '17:00' where hocodigo = 2");
        Empleado(2, grupo: 2);
        Timbradas(2, Lunes + " 0800", Lunes + " 1000", Lunes + " 1100", Lunes + " 1300", Lunes + " 1430", Lunes + " 1700");

        Procesar("*", Lunes, Martes, "10");

        // Schedule 1 allows 10 minutes of tolerance, so 08:09 is on time, while 08:11 on Tuesday
        // counts all 11 minutes.
        Assert.Equal("0 0 00:00:00", Resumen("hayatraso, numatrasos, tiempoatraso", 1));
        Assert.Equal("1 1 00:11:00", Resumen("hayatraso, numatrasos, tiempoatraso", 1, "2026-01-06"));
        // Employee 2 returns at 14:30 for the 14:00 entry, so 30 minutes are late, shown in both
        // lateness columns.
        Assert.Equal("1 1 00:30:00 00:30:00", Resumen("hayatraso, numatrasos, tiempoatraso, tiempoatraso2", 2));
    }

    [Fact]
    public void SinTimbradasEsFaltaSoloParaQuienTimbra()
    {
        Base();
        Empleado(1);
        Empleado(2);
        Sql("update tblpersonal set timbra = 0 where id = 2");

        Procesar("*", Lunes, Lunes, "10");

        // Employee 1 punches but has no punches that day, so it is an absence and is shown.
        // Employee 2, who does not punch, is shown without an absence.
        Assert.Equal("True 1", Resumen("esfalta, semuestra", 1));
        Assert.Equal("False 1", Resumen("esfalta, semuestra", 2));
    }

    [Fact]
    public void LosFeriadosNacionalesYLosDelLugarDelEmpleadoNoSonFalta()
    {
        Base();
        Empleado(1, lucodigo: 1);
        Empleado(2, lucodigo: 2);
        Sql("insert into tblfestivos (fecha, tipoferiado, lucodigo) values ('2026-01-05', 'Nacional', NULL), ('2026-01-06', 'Local', 1)");

        Procesar("*", Lunes, Martes, "10");

        // Monday is a national holiday for both employees. Tuesday's local holiday belongs to
        // place 1, so only employee 2, at place 2, is absent. Holiday rows are not shown.
        Assert.Equal(new[] { "1 2026-01-05 False 0", "1 2026-01-06 False 0", "2 2026-01-05 False 0", "2 2026-01-06 True 1" },
            Filas("select mpcodigo, fecha, esfalta, semuestra from tblresumen where fecha <= '2026-01-06' order by mpcodigo, fecha"));
    }

    [Fact]
    public void ElHorarioDelCalendarioDiarioPrevaleceSobreElDelGrupo()
    {
        Base();
        Horario(4, "10:00", "19:00");
        Empleado(1);
        Horario(2, "06:00", "14:00");
        Sql("insert into tblcalendariodiario (mpcodigo, fecha, hocodigo) values (1, '2026-01-05', 4)");
        // on Wednesday a rotating entry of the calendar, newer than its fixed entry, prevails
        Sql("insert into tblcalendario (id, mpcodigo, hocodigo, fechainicial, fechainiciald, fechafinald, autorizado) values (10, 1, 4, '1970-01-01', '2026-01-07', '2026-01-07', 1); " +
            "insert into tblcalendario (id, mpcodigor, hocodigor, fechainicial, fechainiciald, fechafinald, autorizado) values (11, 1, 2, '1970-01-01', '2026-01-07', '2026-01-07', 1)");
        Timbradas(1, Lunes + " 1000", Lunes + " 1900", Martes + " 1000", Martes + " 1900");

        Procesar("*", Lunes, Martes, "10");

        // Monday's daily calendar entry assigns schedule 4 (10:00-19:00), so the 10:00 entry is on
        // time and gives 9 h.
        Assert.Equal("4 0 09:00:00", Resumen("hocodigo, hayatraso, horasnormales", 1));
        // Tuesday has no calendar entry, so the group's 08:00 schedule applies and the 10:00 entry
        // is 2 h late.
        Assert.Equal("1 1 02:00:00", Resumen("hocodigo, hayatraso, tiempoatraso", 1, "2026-01-06"));
        // The Wednesday row exists even though the run ends on Tuesday; the rotating entry's
        // schedule 2 is the one stored.
        Assert.Equal("2", Resumen("hocodigo", 1, "2026-01-07"));
    }

    [Fact]
    public void UnAtrasoJustificadoPasaATiempoJustificado()
    {
        Base();
        Empleado(1);
        Timbradas(1, Lunes + " 0825", Lunes + " 1700");
        Sql("insert into tblsoljustatrasos (mpcodigo, fecha, razon, autorizado) values (1, '2026-01-05', 'Cita médica', 1)");

        Procesar("*", Lunes, Lunes, "10");

        // The authorized request clears the lateness and moves its 25 minutes to justified
        // lateness time.
        Assert.Equal("1 0 00:00:00 00:25:00", Resumen("sejustificaatraso, hayatraso, tiempoatraso, tiempojustificadoatraso", 1));
    }

    [Fact]
    public void LasHorasTrasLaSalidaSonSuplementariasYExtraordinariasConSusTopes()
    {
        Base();
        // The third of the four maximums caps supplementary hours at 3 h for schedule 2.
        Horario(2, "08:00", "17:00", maximos: "'00:00', '00:00', '03:00', '00:00'");
        Grupo(2, 2);
        Empleado(1);
        Empleado(2, grupo: 2);
        Empleado(3);
        Empleado(4);
        Empleado(5);
        Sql("update tblpersonal set topeextraordinarias = '00:15' where id = 3; update tblpersonal set sepagasuplementarias = 0 where id in (4, 5); " +
            "insert into tblhorasextras (mpcodigo, fecha, horassolicitud, tiposolicitud, segundaautorizacion) values (5, '2026-01-05', '06:00', 'Pagadas', 1)");
        for (int id = 1; id <= 5; id++)
            Timbradas(id, Lunes + " 0800", Martes + " 0030");

        Procesar("*", Lunes, Lunes, "10");

        // Time after 17:00 is 7 h supplementary up to midnight plus 30 minutes extraordinary.
        // Employee 2 is capped at 3 h, employee 3's cap trims extraordinary to 15 minutes, and
        // employee 4 is not paid supplementary. Employee 5 gets exactly the 6 h approved and no
        // extraordinary.
        Assert.Equal(new[] { "1 09:00:00 07:00:00 00:30:00", "2 09:00:00 03:00:00 00:30:00", "3 09:00:00 07:00:00 00:15:00",
            "4 09:00:00 00:00:00 00:30:00", "5 09:00:00 06:00:00 00:00:00" },
            Filas("select mpcodigo, horasnormales, horassuplementarias, horasextraordinarias from tblresumen where fecha = '2026-01-05' order by mpcodigo"));
    }

    [Fact]
    public void ElSextoTurnoDeLaSemanaSePagaComoExtraordinario()
    {
        Base();
        // Schedule 2 also covers Saturday, weekday 6.
        Horario(2, "08:00", "17:00", dias: "123456");
        Grupo(2, 2);
        Empleado(1, grupo: 2);
        Empleado(2, grupo: 2);
        foreach (string dia in new[] { "05", "06", "07", "08", "09", "10" })
        {
            Timbradas(1, "202601" + dia + " 0800", "202601" + dia + " 1700");
            if (dia != "07") Timbradas(2, "202601" + dia + " 0800", "202601" + dia + " 1700");
        }

        Procesar("*", Lunes, "20260110", "10");

        // Employee 1 works all six days, so Saturday the 10th is the sixth shift and all 9 h are
        // extraordinary.
        Assert.Equal("00:00:00 09:00:00", Resumen("horasnormales, horasextraordinarias", 1, "2026-01-10"));
        // Employee 2 skips Wednesday the 7th, so Saturday is only the fifth shift and stays
        // normal.
        Assert.Equal("09:00:00 00:00:00", Resumen("horasnormales, horasextraordinarias", 2, "2026-01-10"));
    }

    [Fact]
    public void ProcesarOtraVezReemplazaAdicionalesYPermisosYActualizaElResumen()
    {
        Base();
        Sql("insert into tblterminales (codigo, calcula) values ('TA', 1); insert into tblconceptos (id, sigla, cargatimbradas) values (1, 'PER', 0); " +
            "insert into tbltimbradasadicionales (mpcodigo, fecha, hora, autorizado) values (1, '2026-01-05', '17:00', 1); " +
            "insert into tblpermisos (mpcodigo, cpcodigo, fechainicial, fechafinal, horainicial, horafinal, autorizado) values (1, 1, '2026-01-05', '2026-01-05', '12:00', '13:00', 1)");
        Empleado(1);
        Timbradas(1, Lunes + " 0800");

        Procesar("*", Lunes, Lunes, "10");
        string antes = Fila("select id, horasnormales from tblresumen where fecha = '2026-01-05'");
        Procesar("*", Lunes, Lunes, "10");

        // The second run must update the same summary row, keeping its id and hours.
        Assert.Equal(antes, Fila("select id, horasnormales from tblresumen where fecha = '2026-01-05'"));
        // The reload replaces the earlier rows rather than adding to them: one additional punch,
        // the permission's two punches and one general summary row for Monday.
        Assert.Equal("1 2 1", Fila("select (select count(*) from tblregistros where terminal = 'TA'), " +
            "(select count(*) from tblregistros where terminal = 'PER'), (select count(*) from tblresumen_gen where fecha = '2026-01-05')"));
    }
}
