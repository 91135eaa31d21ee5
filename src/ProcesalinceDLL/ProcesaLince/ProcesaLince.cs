/*
 * Builds daily attendance summaries for employees from punch records in an ODBC database. A caller
 * gets a group's schedule-code list from generaHorariosRotativos or generahorario, then calls
 * generaregistro for each employee row and date. generaregistro loads the shared terminal lists,
 * resolves the day's schedule code and passes a tblresumen object to creahoras. creahoras picks
 * the schedule item, sets the day's window and copies punches into that object. calchoras then
 * splits the paired punches into hour buckets, applies lateness, cushions and caps, and saves the
 * object by reflection, with database work retried on deadlock messages under one static lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Odbc;
using System.Data;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace procesalince
{
    /// <summary>
    /// The instance lists terminales and noTerminales are filled by generaregistro and read by
    /// creahoras and calchoras, so those two methods depend on generaregistro having run first on
    /// the same instance. The lock that guards the work is static, so calls made through different
    /// instances are serialized as well.
    /// </summary>
    class Procesa
    {

        /// <summary>
        /// Returns the group's schedule codes in tblhorariosgrupo id order, one entry per row,
        /// after a leading 0 so that real codes start at index 1. The numdiasaplihorrot column is
        /// selected but not used here. A group with no rows yields the one-element list [0].
        /// </summary>
        public List<int> generaHorariosRotativos(int grcodigo)
        {           
            // The culture is set on the calling thread and stays in force after the method
            // returns, so later parsing and formatting on this thread also follow en-US rules.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            string connectionStr = procesalince.Properties.Settings.Default.linceConnectionString;
            OdbcConnection connection1 = new OdbcConnection(connectionStr);
            OdbcCommand cmd1 = new OdbcCommand();
            OdbcDataReader reader;
            List<int> horarioRotativoList = new List<int>();
            
            int hocodigo = 0;

            // Index 0 is a placeholder: the rotation arithmetic in generaregistro counts Count - 1
            // entries and uses 1-based positions, and creahoras queries this 0 like any other
            // listed code.
            horarioRotativoList.Add(0);
            
            connection1.Open();
            // grcodigo is an int, so concatenating it yields a plain number in the SQL text;
            // ordering by id fixes the order of the codes in the list.
            cmd1.CommandText = "select hocodigo, numdiasaplihorrot from tblhorariosgrupo where grcodigo = " + grcodigo + " order by id";
            cmd1.CommandType = CommandType.Text;
            cmd1.Connection = connection1;
            reader = cmd1.ExecuteReader();
            if (reader.HasRows)
            {                    
                while (reader.Read())
                {
                    // The unboxing cast needs an int column value; a NULL hocodigo arrives as
                    // DBNull and the cast throws InvalidCastException.
                    hocodigo = (int)reader["hocodigo"];
                    horarioRotativoList.Add(hocodigo);
                }
            }
            reader.Close();
            connection1.Close();

            return horarioRotativoList;
        }


        /// <summary>
        /// Like generaHorariosRotativos, but each row's hocodigo is repeated numdiasaplihorrot
        /// times, so the list holds one entry per day of the rotation cycle. Example: rows (5, 2)
        /// and (8, 3) give [0, 5, 5, 8, 8, 8], a five-day cycle. This expanded form is what the
        /// modulo lookup in generaregistro indexes by day number.
        /// </summary>
        public List<int> generahorario(int grcodigo)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            string connectionStr = procesalince.Properties.Settings.Default.linceConnectionString;
            OdbcConnection connection1 = new OdbcConnection(connectionStr);
            OdbcCommand cmd1 = new OdbcCommand();
            OdbcDataReader reader;
            List<int> horarioRotativoList = new List<int>();

            int hocodigo = 0;

            // Same leading placeholder as the other builder, so both lists share the 1-based
            // layout.
            horarioRotativoList.Add(0);

            connection1.Open();
            cmd1.CommandText = "select hocodigo, numdiasaplihorrot from tblhorariosgrupo where grcodigo = " + grcodigo + " order by id";
            cmd1.CommandType = CommandType.Text;
            cmd1.Connection = connection1;
            reader = cmd1.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {

                    hocodigo = (int)reader["hocodigo"];
                    // A day count of zero or less adds nothing, so that row drops out of the cycle
                    // entirely.
                    int days = (int)reader["numdiasaplihorrot"];
                    for (int i = 0; i < days; i++)
                    {
                        horarioRotativoList.Add(hocodigo);
                    }
                }
            }
            reader.Close();
            connection1.Close();

            return horarioRotativoList;
        }

        /// <summary>
        /// Returns true when the employee already has more than four summary rows with semuestra =
        /// 1 and esfalta = 0 from Monday of fecha's week up to the day before fecha. calchoras
        /// treats a true result like a rest day. The method sets no culture of its own and opens
        /// its own connection for the single count query.
        /// </summary>
        public bool sextoturno(int mpcodigo, DateTime fecha)
        {
            string connectionStr = procesalince.Properties.Settings.Default.linceConnectionString;
            OdbcConnection connection1 = new OdbcConnection(connectionStr);
            OdbcCommand cmd1 = new OdbcCommand();
            OdbcDataReader reader;

            connection1.Open();
            cmd1.Connection = connection1;
            // DayOfWeek numbers Sunday as 0; mapping it to 7 makes the week run Monday (1) to
            // Sunday (7). Example: a Sunday gives day 7, so fechaInicioSemana is six days earlier,
            // the Monday; on a Monday day is 1, the range starts at fecha itself and the strict
            // upper bound makes it empty.
            int day = (int)fecha.DayOfWeek == 0 ? 7 : (int)fecha.DayOfWeek;
            DateTime fechaInicioSemana = fecha.AddDays(-(day - 1));
            // The lower bound is inclusive and the upper bound strict, so the day being processed
            // never counts toward its own total.
            cmd1.CommandText = "Select count(*) as total from tblresumen where fecha>='" + fechaInicioSemana.ToString("yyyy-MM-dd") + "' " +
                "and fecha<'" + fecha.ToString("yyyy-MM-dd") + "' and mpcodigo=" + mpcodigo + " and semuestra=1 and esfalta=0";
            reader = cmd1.ExecuteReader();
            int total1 = 0;
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // The unboxing cast assumes the driver returns count(*) as a 32-bit int; a
                    // count query yields one row, so total1 ends up holding that count.
                    total1 = (int)reader["total"];
                }
            }
            reader.Close();
            connection1.Close();

            // More than 4 means at least five qualifying days earlier in the week. Example: Monday
            // to Friday all present give 5 on Saturday, so Saturday and Sunday both return true.
            if (total1 > 4) return true;
            else
                return false;
        }



        /// <summary>
        /// Processes one employee on one date. row is a live reader positioned on an employee
        /// record exposing id, tarjeta, tarjetac, lucodigo and timbra; listahorario comes from one
        /// of the builders above with the placeholder at index 0; fecaplihorrottxt is the rotation
        /// start date as text; tblresumenes holds already loaded summaries, matched by exact fecha.
        /// The summary object is filled by creahoras and calchoras, and calchoras saves it.
        /// Failures that are not deadlocks are logged to file and rethrown.
        /// </summary>
        public void generaregistro(OdbcDataReader row, DateTime fecha, List<int> listahorario, TimeSpan tolatrasosint, string fecaplihorrottxt, bool isRotativo, List<tblresumen> tblresumenes)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
                       
            // threadLock is static, so every instance shares it: all database work for a day,
            // including retry sleeps, runs one call at a time, and the unsynchronized terminal
            // lists are only changed inside it.
            lock (threadLock)
            {
                string connectionStr = procesalince.Properties.Settings.Default.linceConnectionString;
                OdbcConnection connection1 = new OdbcConnection(connectionStr);
                OdbcConnection connection2 = new OdbcConnection(connectionStr);
                OdbcCommand cmd1 = new OdbcCommand();
                OdbcCommand cmd2 = new OdbcCommand();
                OdbcDataReader reader;
                // Captured once so the in-memory summary and the tblresumen_gen insert carry the
                // same creation time.
                DateTime now = DateTime.Now;
                int intentos = 3;
                // reintentar becomes true only after a complete successful pass and then ends the
                // loop; intentos counts the attempts left.
                bool reintentar = false;

                // Up to three passes; each retry repeats every step below, from the terminal
                // loading onward.
                while (intentos > 0 && !reintentar)
                {
                    try
                    {
                        //Se recuperan todos los codigos de los terminales que reciben fichadas, se almacenan en una lista para que aparezcan como timbradas las del Reloj
                        connection1.Open();
                        // Terminal codes whose calcula flag is set are appended to terminales;
                        // creahoras stores only punches from codes in that list. The list is never
                        // cleared, so each call and each retry appends the same codes again;
                        // Contains lookups give the same answer either way.
                        cmd1.CommandText = "select * from tblterminales";
                        cmd1.CommandType = CommandType.Text;
                        cmd1.Connection = connection1;
                        reader = cmd1.ExecuteReader();

                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // The unboxing cast needs a non-null bit column; a NULL throws,
                                // and this stage's catch rethrows without retrying.
                                bool calcula = (bool)reader["calcula"];
                                                                
                                if (calcula)
                                {
                                    //Se marca como terminal aquel que es marcado como calculadora en la tabla
                                    terminales.Add((String)reader["codigo"]);
                                }
                            }
                            // Closing inside the if and again after it means the reader and
                            // connection are closed whether or not the table had rows.
                            reader.Close();
                            connection1.Close();
                        }
                        reader.Close();
                        connection1.Close();


                        //Se recuperan las terminales similares a los relojes de la tabla tblregistros por asi llamarlo
                        connection1.Open();
                        // Concepts with a sigla and without cargatimbradas count as terminals;
                        // every other row goes to noTerminales, which calchoras uses to skip punch
                        // pairs whose two punches share such a code.
                        cmd1.CommandText = "select * from tblconceptos";
                        cmd1.CommandType = CommandType.Text;
                        cmd1.Connection = connection1;
                        reader = cmd1.ExecuteReader();

                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // A sigla counts only when the column is not NULL.
                                bool esTerminal = reader["sigla"] != DBNull.Value;
                                // The value goes through ToString and bool.Parse, so it must read
                                // as True or False; NULL counts as false.
                                bool CargaTimbradas = reader["cargatimbradas"] != DBNull.Value ? bool.Parse(reader["cargatimbradas"].ToString()) : false;
                                if (esTerminal && !CargaTimbradas)
                                {
                                    terminales.Add((String)reader["sigla"]);
                                }
                                else
                                {
                                    // A NULL sigla reaches this branch too, and DBNull.ToString
                                    // gives an empty string, so noTerminales can hold "".
                                    noTerminales.Add(reader["sigla"].ToString());

                                }
                            }
                            reader.Close();
                            connection1.Close();
                        }
                        reader.Close();
                        connection1.Close();
                    }
                    catch (Exception terminalesE)
                    {
                        // Failures in the terminal stage are printed and rethrown straight away,
                        // without the deadlock retry or the log file used further down.
                        Console.WriteLine("Error en terminales " + terminalesE.Message);
                        connection1.Dispose();
                        throw;
                    }

                    try
                    {
                        // Three candidates for the day's schedule code, applied in order: the
                        // daily calendar, then the employee's calendar entry, then a later
                        // rotating calendar entry; each nonzero later value overrides the earlier
                        // one.
                        int hocodigo = 0;
                        int hocodigocalendario = 0;
                        int hocodigorcalendario = 0;
                        // Comprobar si el trabajador (row["id"]) tiene un horario en esta fecha en la tabla tblcalendariodiario
                        connection1.Open();
                        // A per-day assignment in tblcalendariodiario; with several rows the loop
                        // keeps the last in id order. fecha is formatted with its time part, so
                        // the match assumes stored dates and fecha share the same time, usually
                        // midnight.
                        cmd1.CommandText = "select hocodigo from tblcalendariodiario where mpcodigo = " + row["id"] + " and fecha = '" + fecha.ToString("yyyy-MM-dd HH:mm:ss") + "' order by id";
                        cmd1.CommandType = CommandType.Text;
                        cmd1.Connection = connection1;
                        reader = cmd1.ExecuteReader();
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                hocodigo = (int)reader["hocodigo"];
                            }
                        }
                        else
                        {
                            hocodigo = 0;
                        }
                        reader.Close();
                        connection1.Close();
                        
                        // Holds the id of the last matching tblcalendario row for this employee;
                        // the rotating query below accepts only rows with a larger id, so
                        // whichever entry was created later wins.
                        int ultimalinea = 0;

                        connection1.Open();
                        // Only authorized rows whose fechainicial equals the literal '1970-01-01'
                        // qualify, and the bounds keep rows whose fechainiciald is not before
                        // fecha and whose fechafinald is not after it. The last row read in id
                        // order wins.
                        cmd1.CommandText = "select id, hocodigo from tblcalendario where mpcodigo = " + row["id"] + " and fechainiciald >= '" + fecha.ToString("yyyy-MM-dd HH:mm:ss") + "' and fechafinald <= '" + fecha.ToString("yyyy-MM-dd HH:mm:ss") + "' and autorizado = 1 and fechainicial = '1970-01-01' order by id";
                        cmd1.CommandType = CommandType.Text;
                        cmd1.Connection = connection1;
                        reader = cmd1.ExecuteReader();
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                hocodigocalendario = (int)reader["hocodigo"];
                                ultimalinea = (int)reader["id"];
                            }
                        }
                        else
                        {
                            hocodigocalendario = 0;
                        }

                        // A calendar entry overrides the daily assignment only when it supplies a
                        // nonzero code.
                        if (hocodigocalendario != 0)
                        {
                            hocodigo = hocodigocalendario;
                        }

                        reader.Close();
                        connection1.Close();

                       

                        //****************************************Rotativos
                        connection1.Open();
                        // Same filters as the previous query, but on the mpcodigor and hocodigor
                        // columns, which carry the rotating assignment.
                        cmd1.CommandText = "select id, hocodigor from tblcalendario where mpcodigor = " + row["id"] +
                            " and fechainiciald >= '" + fecha.ToString("yyyy-MM-dd HH:mm:ss") + "' and fechafinald <= '" + fecha.ToString("yyyy-MM-dd HH:mm:ss") 
                            + "' and autorizado = 1 and fechainicial = '1970-01-01' order by id";
                        cmd1.CommandType = CommandType.Text;
                        cmd1.Connection = connection1;
                        reader = cmd1.ExecuteReader();
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // When no direct calendar row matched, ultimalinea is 0 and any
                                // rotating row is taken; otherwise only rows created after it.
                                // Among accepted rows the last one read wins.
                                if((int)reader["id"] > ultimalinea) hocodigorcalendario = (int)reader["hocodigor"];                               
                            }
                        }
                        else
                        {
                            hocodigorcalendario = 0;
                        }

                        // A rotating entry overrides both earlier candidates when nonzero.
                        if (hocodigorcalendario != 0)
                        {
                            hocodigo = hocodigorcalendario;
                        }

                        reader.Close();
                        connection1.Close();
                        //**********************************Rotativos


                        //Si no encuentra ningun horario en tblcalendariodiario lo busca en tblcalendario de la asignacion de grupos
                        if (hocodigo == 0)
                        {
                            //Si no es Rotativo, entonces lo calcula                            
                            if(isRotativo == false)
                            {                              
                                // For a non-rotating group with no calendar override, the code
                                // comes from the group's day list by position. count excludes the
                                // placeholder at index 0, so it equals the cycle length.
                                int count = listahorario.Count() - 1;
                                // Parsed under the en-US culture set above; text that does not
                                // parse throws FormatException, which is not a deadlock and so is
                                // logged and rethrown.
                                DateTime fechaRotativo = DateTime.Parse(fecaplihorrottxt);                                
                                // Day number within the rotation, counted from 1: fecha equal to
                                // the start date gives 1, the following day 2.
                                int AddedDays = (fecha - fechaRotativo).Days + 1;                                
                                int postion = 0;

                                // Dates before the rotation start give 0 or less and leave
                                // hocodigo at 0, so creahoras looks up code 0 and falls back to
                                // its default window when that code has no item.
                                if(AddedDays> 0) 
                                {
                                    // The modulo maps the day number onto 1..count, with a
                                    // remainder of 0 mapped to count because the list is 1-based.
                                    // Example: list [0, 5, 5, 8, 8, 8], count 5; day 7 gives 7 % 5
                                    // = 2 and code 5; day 10 gives 0, so position 5 and code 8.
                                    // With only the placeholder, count is 0 and % throws
                                    // DivideByZeroException.
                                    postion = AddedDays % count;
                                    if (postion == 0)
                                    { 
                                        postion = count;
                                    }
                                    // position always lies in 1..count here, inside the list.
                                    hocodigo = listahorario[postion];                                    
                                }                               
                            }                            
                        }

                        int yaexiste = 0;
                        
                        //Si la fecha ya existe no crea un registro nuevo
                        tblresumen resumen = tblresumenes.FirstOrDefault(x => x.fecha == fecha);
                        // When no summary for this date was passed in, a new one is created with
                        // id 0, which makes save insert it; an existing one keeps its id, is
                        // updated in place and is saved with Update.
                        if (resumen == null)
                        {
                            resumen = new tblresumen();
                        }
                        
                        if (yaexiste == 0)
                        {
                            // The summary is stamped with the employee, date and creation data
                            // before creahoras and calchoras fill in the rest.
                            resumen.mpcodigo = (int)row["id"];
                            resumen.fecha = fecha;
                            resumen.semuestra = 1;
                            resumen.is_active = 1;
                            resumen.created_by = 1;
                            resumen.created_on = now;

                            // A tblresumen_gen row is inserted on every pass and creahoras later
                            // updates it by mpcodigo and fecha. It is stored with fecha's date
                            // only, while creahoras matches fecha with its time part, which lines
                            // up when fecha is at midnight.
                            string cadena3 = "insert into tblresumen_gen (mpcodigo, fecha, semuestra, is_active, created_by, created_on) values (" +
                                                row["id"] + ",'" + fecha.ToString("yyyy-MM-dd") + "',1,1 ,1 ,'" + now.ToString("yyyy-MM-dd HH:mm:ss") + "')";

                            // Runs on connection2, so connection1's open or closed state in this
                            // pass is left alone.
                            connection2.Open();
                            cmd2.CommandText = cadena3;
                            cmd2.CommandType = CommandType.Text;
                            cmd2.Connection = connection2;
                            cmd2.ExecuteNonQuery();
                            connection2.Close();
                        }
                        
                        // Defaults used when tblhorarios has no row for the resolved code: zero
                        // tolerance and zero maxima, which calchoras treats as no cap, and
                        // variable intermediate punches.
                        Boolean horasextrasendescanso = false;
                        bool quitacolentrada = false;
                        bool quitacolsalida = false;
                        int ihcodigo = 0;
                        TimeSpan horadesde = TimeSpan.Parse("00:00");
                        TimeSpan durante = TimeSpan.Parse("00:00");
                        TimeSpan tiempoesperado = TimeSpan.Parse("00:00");
                        TimeSpan toleranciaatraso = TimeSpan.Parse("00:00");
                        TimeSpan tiempomaximonormales = TimeSpan.Parse("00:00");
                        TimeSpan tiempomaximonocturnas = TimeSpan.Parse("00:00");
                        TimeSpan tiempomaximosuplementarias = TimeSpan.Parse("00:00");
                        TimeSpan tiempomaximoextraordinarias = TimeSpan.Parse("00:00");
                        Boolean timbradasintermediasvariables = true;

                        // Opened before creahoras and used for the tblhorarios query once it
                        // returns; creahoras works on its own connections.
                        connection1.Open();
                        bool esnocturna = false;
                        // horadesde and durante are still zero, so both values equal fecha at
                        // 00:00; creahoras recomputes the window itself.
                        DateTime horainiciodt = fecha.Add(horadesde);
                        DateTime horafindt = fecha.Add(horadesde + durante);

                        // The string casts throw InvalidCastException when tarjeta or tarjetac is
                        // NULL, before creahoras could substitute an empty string.
                        HorasReturn horas = creahoras(hocodigo, ihcodigo, horainiciodt, horafindt, fecha, (string)row["tarjeta"], (int)row["id"], tiempoesperado,
                            (string)row["tarjetac"], isRotativo, listahorario, resumen);
                        // creahoras may replace hocodigo (for rotating groups it picks the code by
                        // punch) and supplies the item id and expected time that calchoras needs.
                        esnocturna = horas.esnocturna;
                        hocodigo = horas.hocodigo;
                        ihcodigo = horas.ihcodigo;
                        tiempoesperado = horas.tiempoesperado;

                        // Time columns are cast to VARCHAR and parsed with TimeSpan.Parse, so the
                        // server's text form must be one it accepts, such as 08:30:00. The query
                        // uses the hocodigo returned by creahoras, not the one resolved above.
                        cmd1.CommandText = "select CAST(toleranciaatrasos AS VARCHAR) as toleranciaatrasos, timbradasintermediasvariables, horasextrasendescanso, " +
                            "CAST(tiempomaximonormales AS VARCHAR) as tiempomaximonormales, CAST(tiempomaximonocturnas AS VARCHAR) as tiempomaximonocturnas, " +
                            "CAST(tiempomaximosuplementarias AS VARCHAR) as tiempomaximosuplementarias, CAST(tiempomaximoextraordinarias AS VARCHAR) as tiempomaximoextraordinarias, " +
                            "quitacolentrada, quitacolsalida from tblhorarios where id = " + hocodigo;
                        cmd1.CommandType = CommandType.Text;
                        cmd1.Connection = connection1;
                        reader = cmd1.ExecuteReader();
                        // A matched row sets every limit; with no row only the tolerance and the
                        // variable flag are reset, the rest keeping the defaults above.
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // The bit columns are unboxed directly, so a NULL in any of them
                                // throws and ends up in the catch below.
                                toleranciaatraso = TimeSpan.Parse((string)reader["toleranciaatrasos"]);
                                timbradasintermediasvariables = (bool)reader["timbradasintermediasvariables"];
                                horasextrasendescanso = (bool)reader["horasextrasendescanso"];
                                tiempomaximonormales = TimeSpan.Parse((string)reader["tiempomaximonormales"]);
                                tiempomaximonocturnas = TimeSpan.Parse((string)reader["tiempomaximonocturnas"]);
                                tiempomaximosuplementarias = TimeSpan.Parse((string)reader["tiempomaximosuplementarias"]);
                                tiempomaximoextraordinarias = TimeSpan.Parse((string)reader["tiempomaximoextraordinarias"]);
                                quitacolentrada = (bool)reader["quitacolentrada"];
                                quitacolsalida = (bool)reader["quitacolsalida"];
                            }
                        }
                        else
                        {
                            toleranciaatraso = TimeSpan.Parse("00:00");
                            timbradasintermediasvariables = true;
                        }
                        reader.Close();
                        connection1.Close();

                        // resumen is passed as a reference; calchoras writes all hour fields into
                        // it and saves it.
                        calchoras((int)row["id"], fecha, ihcodigo, tiempoesperado, esnocturna, toleranciaatraso, timbradasintermediasvariables, (int)row["lucodigo"],
                            horasextrasendescanso, tolatrasosint, tiempomaximonormales, tiempomaximonocturnas, tiempomaximosuplementarias, tiempomaximoextraordinarias,
                            quitacolentrada, quitacolsalida, (bool)row["timbra"], resumen);

                        // Ends the retry loop after a complete pass.
                        reintentar = true;
                    }
                    catch (Exception DeadlockE)
                    {
                        // Only the stack trace is printed here; the message is printed below when
                        // the error is retried.
                        Console.WriteLine(DeadlockE.StackTrace);

                        // The prefix decrement uses up an attempt before the test: the first and
                        // second failures retry, the third falls through to the else branch. An
                        // exception whose message does not mention a deadlock goes there on the
                        // first failure.
                        if (DeadlockE.Message.ToLower().Contains("deadlock") && --intentos > 0)
                        {
                            Console.WriteLine("Se produce en generaregistros: " + DeadlockE.Message);
                            if (connection1.State == ConnectionState.Open)
                            {
                                connection1.Close();
                            }

                            if (connection2.State == ConnectionState.Open)
                            {
                                connection2.Close();
                            }

                            //Si salta la excepcion esperar hasta 5 segundos hasta el siguiente reintento
                            Random rand = new Random();
                            // Random.Next excludes its upper bound, so the wait is 1000 to 4999
                            // ms, spent while the static lock is still held, which delays every
                            // other caller as well.
                            Thread.Sleep(rand.Next(1000, 5000));
                        }
                        else
                        {
                            // escribeerror records the exception with its original trace; throwing
                            // the variable then resets the stack trace to this line for the
                            // caller.
                            escribeerror(DeadlockE);
                            connection1.Dispose();
                            connection2.Dispose();
                            throw DeadlockE;
                        }
                    }
                }                

                               
                // Reached only after a successful pass, since every failure path above ends in a
                // throw.
                cmd1.Dispose();
                cmd2.Dispose();
                connection1.Dispose();
                connection2.Dispose();

                
            }
            
        }



        /// <summary>
        /// Finds the schedule item for fecha's weekday, sets the day's window from its start and
        /// length, stores the punches in that window into tblresumen1, stamps those punch rows with
        /// mpcodigo and updates tblresumen_gen. For rotating groups without a resolved code it
        /// tries each listed code and keeps the line whose entry time is closest to the employee's
        /// first unused punch of the day. horainiciodt, horafindt, ihcodigo and tiempoesperado are
        /// overwritten inside, and tblresumen1 is dereferenced without a null check.
        /// </summary>
        private HorasReturn creahoras(int hocodigo, int ihcodigo, DateTime horainiciodt, DateTime horafindt, DateTime fecha, string tarjeta,
           int mpcodigo, TimeSpan tiempoesperado, string tarjetac, bool isRotativo, List<int> horarioRotativoList = null, 
           tblresumen tblresumen1 = null)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");

            string connectionStr = procesalince.Properties.Settings.Default.linceConnectionString;
            OdbcConnection connection1 = new OdbcConnection(connectionStr);
            OdbcConnection connection2 = new OdbcConnection(connectionStr);
            OdbcConnection connection3 = new OdbcConnection(connectionStr);
            OdbcCommand cmd1 = new OdbcCommand();
            OdbcCommand cmd2 = new OdbcCommand();
            OdbcCommand cmd3 = new OdbcCommand();
            OdbcCommand cmd4 = new OdbcCommand();
            OdbcDataReader reader, reader1, reader2;
            // Fields left unset keep their defaults: 0 codes, zero expected time, false night
            // flag.
            HorasReturn retorno = new HorasReturn();
            String cadena2 = "";
            // The retry covers only the punch query and updates further down; the schedule
            // selection before it runs once, without deadlock handling.
            int intentos = 3;
            bool reintentar = false;
            TimeSpan horadesde = TimeSpan.Parse("00:00");
            TimeSpan durante = TimeSpan.Parse("00:00");

            // Same Monday-first 1..7 numbering as sextoturno, compared with tblitemhorario.dia.
            int weekday = (int)fecha.DayOfWeek;
            if (weekday == 0)
                weekday = 7;

            //Busca el siguiente horario no 0 si se esta configurando un calendario rotativo
            DateTime? entradaTimbrada = null;

            // Rotating group with no calendar code: each listed code is tried in order, index 0
            // included. horadesde1, starting at 23:59, holds the smallest distance found so far
            // between the entry punch and a candidate line's entry time, so a line is taken only
            // when it beats the previous best.
            if (isRotativo && hocodigo == 0)
            {               
                int position = 0;

                //Recorremos la lista de los grupos por si hay dias iguales a 0 dado que tenemos dias que no hay que cumplir horario
                TimeSpan horadesde1 = TimeSpan.Parse("23:59");
                // Each list entry issues its own query, so a code repeated in a day-expanded list
                // is queried again and can only tie the distance already recorded, never replace
                // it.
                foreach (int item in horarioRotativoList)
                {

                    // Item lines for this code and weekday; a code can have several lines, each
                    // with its own start, length and entry time, and each is scored.
                    connection1.Open();
                    cmd1.CommandText = "select id, CAST(numerohoras AS VARCHAR) as numerohoras, esnocturna, CAST(horainicio AS VARCHAR) as horainicio, " +
                        "CAST(duracionjornada AS VARCHAR) as duracionjornada, CAST(entrada1 AS VARCHAR) as entrada, " +
                        "CAST( case when esmayor24 is null THEN 0 else esmayor24 end AS BIT) as esmayor24, " +
                        "case when horasjornada is null THEN 0 else horasjornada end as horasjornada, " +
                        "case when minutosjornada is null THEN 0 ELSE minutosjornada end as minutosjornada from tblitemhorario where hocodigo = " + item + " and dia = " + weekday;
                    cmd1.CommandType = CommandType.Text;
                    cmd1.Connection = connection1;
                    reader = cmd1.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            TimeSpan tiempojornada = TimeSpan.Parse("00:00");
                            // esmayor24 arrives as a bit rendered to text, so bool.Parse needs
                            // True or False. When set, the length is built from hours and minutes
                            // and can exceed a day: 26 hours and 30 minutes give 1.02:30:00;
                            // otherwise duracionjornada is parsed.
                            if (bool.Parse(reader["esmayor24"].ToString()))
                            {
                                tiempojornada = tiempojornada.Add(new TimeSpan(int.Parse(reader["horasjornada"].ToString()), int.Parse(reader["minutosjornada"].ToString()), 0));
                            }
                            else
                            {
                                tiempojornada = TimeSpan.Parse((string)reader["duracionjornada"]);
                            }


                            // The window runs from horainicio on fecha for the item's length, so
                            // it can end on the next day; entrada is the item's first entry time,
                            // aliased from entrada1.
                            DateTime horainiciodt1 = fecha.Add(TimeSpan.Parse((string)reader["horainicio"]));
                            DateTime horafindt1 = fecha.Add(TimeSpan.Parse((string)reader["horainicio"]) + tiempojornada);
                            DateTime entrada = fecha.Add(TimeSpan.Parse((string)reader["entrada"]));

                            // The first unused entry punch is searched for only until one is
                            // found; later candidate lines reuse it for scoring.
                            if (!entradaTimbrada.HasValue)
                            {
                                //Bloque que busca si marcó dentro del horario específico en cada línea
                                connection2.Open();
                                // ODBC binds ? markers by position, so the two AddWithValue calls
                                // must stay in this order: the first card goes with terminal<>'1',
                                // the second with terminal='1'. Both time bounds are inclusive and
                                // rows come oldest first.
                                cmd2.CommandText = "select id, fechahora, esadicional, espermiso, terminal from tblregistros where ((mptarjeta = ? and terminal<>'1') or (mptarjeta = ? and terminal='1')) and fechahora >= '" 
                                    + horainiciodt1.ToString("yyyy-MM-dd HH:mm:ss") + "' and fechahora <= '" + horafindt1.ToString("yyyy-MM-dd HH:mm:ss") + "' order by fechahora";
                                // The command object is reused across candidate lines, so old
                                // parameters are cleared before fresh ones are added.
                                cmd2.Parameters.Clear();
                                cmd2.Parameters.AddWithValue("tarjeta", tarjeta ?? "");
                                cmd2.Parameters.AddWithValue("tarjetac", tarjetac ?? "");
                                cmd2.CommandType = CommandType.Text;
                                cmd2.Connection = connection2;
                                reader1 = cmd2.ExecuteReader();


                                if (reader1.HasRows)
                                {
                                    while (reader1.Read())
                                    {
                                        //Aqui van la comprobacion de las fichadas
                                        DateTime horatse = (DateTime)reader1["fechahora"];                                        

                                        connection3.Open();

                                        // Looks for the punch in the previous day's summary, slot
                                        // columns fechahora1 to fechahora16, so a punch already
                                        // recorded there as part of yesterday's shift is not taken
                                        // as today's entry.
                                        cmd3.CommandText = "select * from tblresumen where mpcodigo="+ mpcodigo + " and fecha='" + fecha.AddDays(-1).ToString("yyyy-MM-dd") + "' " +
                                        "and (fechahora1='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora2='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora2='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora3='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora4='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora5='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora6='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora7='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora8='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora9='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora10='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora11='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora12='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora13='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora14='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora15='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                                        "or fechahora16='" + horatse.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                                        cmd3.CommandType = CommandType.Text;
                                        cmd3.Connection = connection3;
                                        reader2 = cmd3.ExecuteReader();

                                        // A match means the punch belongs to yesterday, and the
                                        // loop moves to the next punch.
                                        if (reader2.HasRows)
                                        {
                                            reader2.Close();
                                            connection3.Close();
                                        }
                                        else
                                        {
                                            // Only a punch on fecha's own calendar day counts;
                                            // punches past midnight in a window that crosses into
                                            // the next day are passed over. break leaves only the
                                            // punch loop, and reader1 is closed below.
                                            if (horatse.Date == fecha.Date)
                                            {
                                                entradaTimbrada = horatse;
                                                reader2.Close();
                                                connection3.Close();
                                                break;
                                            }
                                            reader2.Close();
                                            connection3.Close();
                                        }
                                        
                                    }
                                }

                                reader1.Close();
                                connection2.Close();
                            }
                           
                            // From here each candidate line is scored against the found entry
                            // punch, including the line whose window produced it.
                            if (entradaTimbrada.HasValue)
                            {
                                bool seleccionar;
                                // A line qualifies when the punch is at or after its entry time,
                                // or inside its window but before the entry time, and in either
                                // case closer than the best distance so far. Example: punch 07:50;
                                // a line starting 07:00 with entry 08:00 qualifies at 10 minutes;
                                // a line starting 13:00 with entry 14:00 fails because the punch
                                // precedes its window.
                                if (entradaTimbrada.Value >= entrada && horadesde1 > entradaTimbrada.Value - entrada)
                                {
                                    seleccionar = true;
                                }
                                else if (entradaTimbrada.Value >= horainiciodt1 && entradaTimbrada.Value < entrada && horadesde1 > entrada - entradaTimbrada.Value)
                                {
                                    seleccionar = true;
                                }
                                else
                                {
                                    seleccionar = false;
                                }

                                //Se toma el horario cuya entrada esta mas cerca de la timbrada
                                if (seleccionar)
                                {
                                    // reader is still positioned on the candidate line, since the
                                    // punch queries ran on connection2 and connection3.
                                    horadesde = TimeSpan.Parse((string)reader["horainicio"]);
                                    durante = tiempojornada;
                                    retorno.hocodigo = item;
                                    retorno.ihcodigo = (int)reader["id"];
                                    retorno.tiempoesperado = TimeSpan.Parse((string)reader["numerohoras"]);
                                    retorno.esnocturna = (bool)reader["esnocturna"];
                                    // The distance becomes the new best, so only a strictly closer
                                    // line can replace this choice.
                                    if (entradaTimbrada.Value > entrada)
                                    {
                                        horadesde1 = entradaTimbrada.Value - entrada;
                                    }
                                    else
                                    {
                                        horadesde1 = entrada - entradaTimbrada.Value;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        //Cuando no tiene imagen tomamos el primer horario como base
                        if (position == 0)
                        {
                            // A code with no line for this weekday is used only when it is first
                            // in the list, which in the builders' lists is the placeholder 0, with
                            // a 06:00 start, a 17-hour window and zero expected time.
                            retorno.hocodigo = item;
                            retorno.ihcodigo = 0;
                            
                            horadesde = TimeSpan.Parse("06:00");
                            durante = TimeSpan.Parse("17:00");
                            retorno.tiempoesperado = TimeSpan.Parse("00:00");
                            retorno.esnocturna = false;
                        }
                    }

                    // Copying the current choice back after each code keeps these locals equal to
                    // retorno for the fallback and the punch query below.
                    ihcodigo = retorno.ihcodigo;
                    hocodigo = retorno.hocodigo;
                    tiempoesperado = retorno.tiempoesperado;

                    reader.Close();
                    connection1.Close();

                    // Counts codes tried, so only the first one can take the no-line fallback.
                    position++;
                }


                //Si no existen registros en el primer día, entonces hay que buscar en el horario siguiente
                if (retorno.hocodigo == 0 && horarioRotativoList.Where(x => x != 0).ToList().Count > 0)
                {
                    connection1.Open();
                    cmd1.CommandText = "select id, CAST(numerohoras AS VARCHAR) as numerohoras, esnocturna, CAST(horainicio AS VARCHAR) as horainicio, " +
                        "CAST(duracionjornada AS VARCHAR) as duracionjornada, CAST(entrada1 AS VARCHAR) as entrada, " +
                        "CAST( case when esmayor24 is null THEN 0 else esmayor24 end AS BIT) as esmayor24, " +
                        "case when horasjornada is null THEN 0 else horasjornada end as horasjornada, " +
                        "case when minutosjornada is null THEN 0 ELSE minutosjornada end as minutosjornada from tblitemhorario where hocodigo = " + horarioRotativoList.Where(x => x != 0).FirstOrDefault() + " and dia = " + weekday;
                    cmd1.CommandType = CommandType.Text;
                    cmd1.Connection = connection1;
                    reader = cmd1.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            horadesde = TimeSpan.Parse((string)reader["horainicio"]);
                            durante = TimeSpan.Parse((string)reader["duracionjornada"]);
                            // With several lines for this code and weekday the last one read is
                            // kept; this path takes the length from duracionjornada directly.
                            retorno.hocodigo = horarioRotativoList.Where(x => x != 0).FirstOrDefault();
                            retorno.ihcodigo = (int)reader["id"];
                            retorno.tiempoesperado = TimeSpan.Parse((string)reader["numerohoras"]);
                            retorno.esnocturna = (bool)reader["esnocturna"];
                        }

                        ihcodigo = retorno.ihcodigo;
                        hocodigo = retorno.hocodigo;
                        tiempoesperado = retorno.tiempoesperado;
                    }

                    reader.Close();
                    connection1.Close();
                }


            }
            else
            {
                //Se selecciona si el trabajo es nocturno o diurno
                connection1.Open();
                // Fixed schedule path: reads the lines for hocodigo on this weekday; with several
                // lines the last one read wins.
                cmd1.CommandText = "select id, CAST(numerohoras AS VARCHAR) as numerohoras, esnocturna, CAST(horainicio AS VARCHAR) as horainicio, " +
                    "CAST(duracionjornada AS VARCHAR) as duracionjornada, CAST( case when esmayor24 is null THEN 0 else esmayor24 end AS BIT) as esmayor24, " +
                    "case when horasjornada is null THEN 0 else horasjornada end as horasjornada, " +
                    "case when minutosjornada is null THEN 0 ELSE minutosjornada end as minutosjornada from tblitemhorario where hocodigo = " + hocodigo + " and dia = " + weekday;
                cmd1.CommandType = CommandType.Text;
                cmd1.Connection = connection1;
                reader = cmd1.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        TimeSpan tiempojornada = TimeSpan.Parse("00:00");
                        // Same over-24-hour length rule as in the rotating search.
                        if(bool.Parse(reader["esmayor24"].ToString()))
                        {
                            tiempojornada = tiempojornada.Add(new TimeSpan(int.Parse(reader["horasjornada"].ToString()), int.Parse(reader["minutosjornada"].ToString()), 0));
                        }
                        else
                        {
                            tiempojornada = TimeSpan.Parse((string)reader["duracionjornada"]);
                        }

                        retorno.hocodigo = hocodigo;
                        retorno.ihcodigo = (int)reader["id"];
                        horadesde = TimeSpan.Parse((string)reader["horainicio"]);
                        durante = tiempojornada;
                        retorno.tiempoesperado = TimeSpan.Parse((string)reader["numerohoras"]);
                        retorno.esnocturna = (bool)reader["esnocturna"];
                    }
                }
                else
                {
                    // No line for this code and weekday: a 06:00 start and a 17-hour window with
                    // zero expected time, which makes calchoras treat the day as rest and, without
                    // punches, gives semuestra 0 below.
                    retorno.hocodigo = hocodigo;
                    retorno.ihcodigo = 0;
                    horadesde = TimeSpan.Parse("06:00");
                    durante = TimeSpan.Parse("17:00");
                    retorno.tiempoesperado = TimeSpan.Parse("00:00");
                    retorno.esnocturna = false;
                }

                ihcodigo = retorno.ihcodigo;
                tiempoesperado = retorno.tiempoesperado;

                reader.Close();
                connection1.Close();
            }
            
            // The punch window is fecha plus the start time, for the chosen length. Example: start
            // 22:00 and length 10:00 give fecha 22:00 to 08:00 on the next day.
            horainiciodt = fecha.Add(horadesde);
            horafindt = fecha.Add(horadesde + durante);

            

            //Obtienen las timbradas adicionales en el archivo
            while (intentos > 0 && !reintentar)
            {
                try
                {
                    connection1.Open();                                   
              
                    // Same positional parameter rule as the entry search, here pairing the first
                    // card with terminal<>'99' and the second with terminal='99'.
                    cmd1.CommandText = "select id, fechahora, esadicional, espermiso, terminal from tblregistros where ((mptarjeta = ? and terminal<>'99')"
                        + " or (mptarjeta = ? and terminal='99')) and fechahora >= '" + horainiciodt.ToString("yyyy-MM-dd HH:mm:ss")
                        + "' and fechahora <= '" + horafindt.ToString("yyyy-MM-dd HH:mm:ss") + "' order by fechahora";
                    // Parameters are cleared at the start of each retry so they are not added
                    // twice.
                    cmd1.Parameters.Clear();
                    cmd1.Parameters.AddWithValue("tarjeta", tarjeta ?? "");
                    cmd1.Parameters.AddWithValue("tarjetac", tarjetac ?? "");
                    cmd1.CommandType = CommandType.Text;
                    cmd1.Connection = connection1;
                    reader = cmd1.ExecuteReader();

                    // For rotating groups punches are stored only when an entry punch was found;
                    // otherwise the day is written as having no punches.
                    if (reader.HasRows && (!isRotativo || entradaTimbrada.HasValue))
                    {
                        int numtimbradas = 0;
                        int n = 0;
                        int numPermisos = 0;
                        int numAdicionales = 0;
                        int sabdomfer = 0;
                        string cadenaids = "";
                        bool isToggleTime = false;
                        DateTime tiempodesplazamiento1aux = new DateTime();

                        while (reader.Read())
                        {
                            // n counts every row returned, past 20 as well; only the first 20 are
                            // examined, matching the summary's 20 slots.
                            n++;
                            if (n <= 20)
                            {
                                DateTime horaimg = (DateTime)reader["fechahora"];

                                // Only punches from codes in terminales fill slots, numbered 1, 2,
                                // 3 in time order; numtimbradas is both that count and the next
                                // slot index. Punches from other codes still count as additional
                                // or permission punches and are still stamped below.
                                if (terminales.Contains(reader["terminal"].ToString()))
                                {
                                    numtimbradas++;
                                    // Fills the slot's hora, fechahora and numter, with
                                    // esadicional fixed at 0.
                                    tblresumen1.setTimbrada(numtimbradas, horaimg, 0, reader["terminal"].ToString());
                                }

                                // The unboxing casts need non-null bit columns in esadicional and
                                // espermiso.
                                if ((Boolean)reader["esadicional"])
                                {
                                    numAdicionales++;
                                }

                                // Permission punches pair up in time order: the first opens, the
                                // second closes, and the gap becomes tiempojustificado. Example:
                                // permission punches at 10:00 and 11:30 give 01:30; a second pair
                                // replaces that value rather than adding to it.
                                if ((Boolean)reader["espermiso"])
                                {
                                    numPermisos++;
                                    if (!isToggleTime)
                                    {
                                        tiempodesplazamiento1aux = horaimg;
                                        isToggleTime = true;
                                    }
                                    else
                                    {
                                        tblresumen1.tiempojustificado = horaimg - tiempodesplazamiento1aux;
                                        isToggleTime = false;
                                    }
                                }

                                // Ids are joined with a trailing comma, which the 0 appended in
                                // the update text closes off.
                                cadenaids = cadenaids + reader["id"].ToString() + ",";
                            }
                        }                       
                        
                        // Integer division turns permission punches into pairs: 3 punches give 1.
                        numPermisos = numPermisos / 2;
                        // A zero expected time marks the day with sabdomfer 1 in tblresumen_gen.
                        if (tiempoesperado == TimeSpan.Parse("00:00"))
                        {
                            sabdomfer = 1;
                        }

                        connection2.Open();
                        cmd2.Parameters.Clear();
                        // Every examined row is stamped with mpcodigo, whatever its terminal code.
                        cadenaids = "update tblregistros set mpcodigo = " + mpcodigo + " where id in (" + cadenaids + "0)";                        
                        cmd2.CommandText = cadenaids;
                        cmd2.CommandType = CommandType.Text;
                        cmd2.Connection = connection2;
                        cmd2.ExecuteNonQuery();
                        
                        // The in-memory summary gets the terminal-only count, while tblresumen_gen
                        // below gets n, the count of all rows returned.
                        tblresumen1.hocodigo = hocodigo;
                        tblresumen1.ihcodigo = ihcodigo;
                        tblresumen1.numtimbradaadicional = numAdicionales;
                        tblresumen1.numeropermisos = numPermisos;
                        tblresumen1.horainicio = horainiciodt;
                        tblresumen1.horafin = horafindt;
                        tblresumen1.numtimbradas = numtimbradas;
                        tblresumen1.semuestra = 1;
                        tblresumen1.sabdomfer = sabdomfer;
                        tblresumen1.is_active = 1;

                        // Matches the row inserted by generaregistro by employee and by fecha with
                        // its time part.
                        cadena2 = "update tblresumen_gen set hocodigo = " + hocodigo + ", ihcodigo = " + ihcodigo + ", numtimbradaadicional = "
                                        + numAdicionales + ", numeropermisos = " + numPermisos + ", horainicio = '" + horainiciodt.ToString("yyyy-MM-dd HH:mm:ss")
                                        + "', horafin = '" + horafindt.ToString("yyyy-MM-dd HH:mm:ss") + "', numtimbradas = " + n + ", semuestra = 1"
                                        + ", sabdomfer = " + sabdomfer + " where mpcodigo = " + mpcodigo + " and fecha = '" + fecha.ToString("yyyy-MM-dd HH:mm:ss") + "'";

                        cmd2.CommandText = cadena2;
                        cmd2.CommandType = CommandType.Text;
                        cmd2.Connection = connection2;
                        cmd2.ExecuteNonQuery();
                        connection2.Close();
                    }
                    else
                    {
                        // No punches, or a rotating day without an entry punch: a day with zero
                        // expected time gets semuestra 0, any other day 1, and the count is set to
                        // 0 so calchoras takes its no-punch branch.
                        int semuestra = 1;
                        if (tiempoesperado == TimeSpan.Parse("00:00"))
                        {
                            semuestra = 0;
                        }

                        tblresumen1.hocodigo = hocodigo;
                        tblresumen1.ihcodigo = ihcodigo;
                        tblresumen1.horainicio = horainiciodt;
                        tblresumen1.horafin = horafindt;
                        tblresumen1.numtimbradas = 0;
                        tblresumen1.semuestra = semuestra;
                        // calchoras overwrites this field with its worked-on-rest flag before
                        // saving.
                        tblresumen1.sabdomfer = hocodigo;

                        cadena2 = "update tblresumen_gen set hocodigo = " + hocodigo + ", ihcodigo = " + ihcodigo + ", horainicio = '" + horainiciodt.ToString("yyyy-MM-dd HH:mm:ss")
                                        + "', horafin = '" + horafindt.ToString("yyyy-MM-dd HH:mm:ss") + "', numtimbradas = 0, semuestra = " + semuestra + ", sabdomfer = 0"
                                        + " where mpcodigo = " + mpcodigo + " and fecha = '" + fecha.ToString("yyyy-MM-dd HH:mm:ss") + "'";

                        connection2.Open();
                        cmd2.Parameters.Clear();
                        cmd2.CommandText = cadena2;
                        cmd2.CommandType = CommandType.Text;
                        cmd2.Connection = connection2;
                        cmd2.ExecuteNonQuery();
                        connection2.Close();                        
                    }
                    
                    reader.Close();
                    connection1.Close();
                    // Ends the retry loop once the punches are stored and both tables updated.
                    reintentar = true;
                }
                catch (Exception DeadlockE)
                {                   
                    Console.WriteLine(DeadlockE.Message);

                    // Same deadlock rule as in generaregistro: two retries after a random wait of
                    // one to five seconds, then log and rethrow.
                    if (DeadlockE.Message.ToLower().Contains("deadlock") && --intentos > 0)
                    {
                        Console.WriteLine("Se produce en creahoras: " + DeadlockE.Message);
                        if (connection1.State == ConnectionState.Open)
                        {
                            connection1.Close();
                        }

                        if (connection2.State == ConnectionState.Open)
                        {
                            connection2.Close();
                        }

                        //Si salta la excepcion esperar hasta 5 segundos hasta el siguiente reintento
                        Random rand = new Random();
                        Thread.Sleep(rand.Next(1000, 5000));

                    }
                    else
                    {
                        escribeerror(DeadlockE);
                        connection1.Dispose();
                        connection2.Dispose();
                        throw DeadlockE;
                    }
                }


            }


              cmd1.Dispose();
              cmd2.Dispose();
              connection1.Dispose();
              connection2.Dispose();
              
              return retorno;
        }

        /// <summary>
        /// Turns the stored punches into hour buckets and saves the summary. Order: detect rest or
        /// holiday, read the schedule line to get horai, horaf, scheduled paid time and scheduled
        /// night time, read the employee's cushions and caps, classify each punch pair, adjust for
        /// rest, lateness, justification and shortfall, remove cushions, apply authorizations and
        /// caps, then save. Returns 1 when tblresumen1 is non-null and was saved, 0 otherwise.
        /// </summary>
        private int calchoras(int mpcodigo, DateTime fecha, int ihcodigo, TimeSpan tiempoesperado, bool esnocturna, TimeSpan toleranciaatraso, 
            bool intermediavariable, int lucodigo, bool extrasdescanso, TimeSpan tolatrasosint, TimeSpan tiempomaximonormales, 
            TimeSpan tiempomaximonocturnas, TimeSpan tiempomaximosuplementarias, TimeSpan tiempomaximoextraordinarias, bool quitacolentrada, 
            bool quitacolsalida, bool timbra, tblresumen tblresumen1)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");

            int retorno = 0;

            string connectionStr = procesalince.Properties.Settings.Default.linceConnectionString;
            OdbcConnection connection1 = new OdbcConnection(connectionStr);
            OdbcConnection connection2 = new OdbcConnection(connectionStr);
            OdbcCommand cmd1 = new OdbcCommand();
            OdbcCommand cmd2 = new OdbcCommand();
            OdbcDataReader reader1;
            
            DateTime horai, horaf, ultimasalida, ultimaentrada;
            TimeSpan colchonentrada = TimeSpan.Parse("00:00");
            TimeSpan colchonsalida = TimeSpan.Parse("00:00");
            
            // Marks for fecha: 19:00 starts the night band, 06:00 on fecha ends its early-morning
            // part, 06:00 next day ends the band, and horafindt is midnight at the end of fecha.
            // Time before entry and after exit is split along these marks.
            DateTime horaijornada = fecha.Add(TimeSpan.Parse("19:00"));
            DateTime horafinjornada = fecha.Add(TimeSpan.Parse("06:00"));
            DateTime horafinjornadad = fecha.Add(TimeSpan.Parse("06:00"));
            horafinjornadad = horafinjornadad.AddDays(1);
            DateTime horafindt = fecha;
            horafindt = horafindt.AddDays(1);
            DateTime horaiconlimite;
            // Zero and never reassigned in this method, so every comparison or assignment with it
            // works as a zero constant.
            TimeSpan tiempototaltrabajado1 = TimeSpan.Parse("00:00");
            TimeSpan horastotalessignificativas = TimeSpan.Parse("00:00");
            TimeSpan horasnormalespaga = TimeSpan.Parse("00:00");
            TimeSpan horasnormales = TimeSpan.Parse("00:00");
            TimeSpan horasnocturnas = TimeSpan.Parse("00:00");
            TimeSpan horasnocturnashorario = TimeSpan.Parse("00:00");
            TimeSpan horassuplementarias = TimeSpan.Parse("00:00");
            TimeSpan horasextraordinarias = TimeSpan.Parse("00:00");
            TimeSpan tiempoatrasot = TimeSpan.Parse("00:00");
            TimeSpan tiempoatrasot1 = TimeSpan.Parse("00:00");
            TimeSpan tiempoatrasot2 = TimeSpan.Parse("00:00");
            TimeSpan tiempojustificado = TimeSpan.Parse("00:00");
            TimeSpan horasfalta = TimeSpan.Parse("00:00");
            TimeSpan tiempototaltrabajado = TimeSpan.Parse("00:00");
            TimeSpan horastrabajadas = TimeSpan.Parse("00:00");
            TimeSpan horasrestantes = TimeSpan.Parse("00:00");
            TimeSpan horaspendientes = TimeSpan.Parse("00:00");
            TimeSpan tiempotrabajo = TimeSpan.Parse("00:00");
            TimeSpan topesuplementarias = TimeSpan.Parse("00:00");
            TimeSpan topeextraordinarias = TimeSpan.Parse("00:00");
            int numtimbradas, n;
            int timbradashorario = 0;
            int natrasos = 0;
            int numpermisos = 0;
            bool periodovacaciones = false;
            bool hatrabajado = false;
            // Never changed here, so worked time on rest days always goes entirely to
            // extraordinary time.
            bool pagaferiado = true;
            bool atrasosintermedios = true;
            bool marcaatraso = false;
            bool justificaatraso = false;
            bool esnovedad = false;
            bool esfalta = false;
            bool colchonentradaextra = false;
            bool colchonentradasupl = false;
            bool colchonsalidaextra = false;
            bool colchonsalidasupl = false;
            bool horasdiurnas = false;
            // Becomes false when a night schedule line ends, or a later line starts, after
            // midnight; it decides whether excess night time counts as supplementary or
            // extraordinary.
            bool horariomismodia = true;
            bool pagahorassuplementarias = true;
            bool pagahorasextraordinarias = true;
            
            string cadena2 = "";

            int intentos = 3;
            bool reintentar = false;

            // Each retry recomputes everything, including the sextoturno query and the final save.
            while(intentos > 0 && !reintentar)
            {
                try
                {
                    //Cada intento empieza con los acumuladores en cero
                    horastotalessignificativas = horasnormalespaga = horasnormales = horasnocturnas = horasnocturnashorario = TimeSpan.Parse("00:00");
                    horassuplementarias = horasextraordinarias = horasfalta = tiempoatrasot = tiempoatrasot2 = TimeSpan.Parse("00:00");
                    natrasos = 0;

                    //Comprueba que el terminal recoja fichadas sino da falta
                    if (tiempoesperado == tiempototaltrabajado1 || sextoturno(mpcodigo, fecha))
                    {
                        // Rest treatment applies when the day expects no time or the employee
                        // already has at least five shown, non-absent days earlier this week.
                        periodovacaciones = true;
                    }

                    //Comprobar si hay festividad para el trabajador
                    connection2.Open();
                    // Holiday lookup by exact fecha: a row of type Nacional applies to everyone,
                    // any other type only when its lucodigo equals the employee's.
                    cmd2.CommandText = "select id,tipoferiado,lucodigo from tblfestivos where fecha = '" + fecha.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                    cmd2.CommandType = CommandType.Text;
                    cmd2.Connection = connection2;
                    reader1 = cmd2.ExecuteReader();
                    if (reader1.HasRows)
                    {
                        while (reader1.Read())
                        {
                            if (reader1["tipoferiado"].ToString() == "Nacional")
                                periodovacaciones = true;
                            else
                            {
                                //Comprobar si hay festividad para el lugar del trabajador (lucodigo)
                                if (reader1["lucodigo"] != DBNull.Value && int.Parse(reader1["lucodigo"].ToString()) == lucodigo)
                                {
                                    periodovacaciones = true;
                                }
                            }
                        }
                    }
                    reader1.Close();
                    connection2.Close();

                    connection1.Open();

                    
                    //Calculo del tiempo de cumplimiento de horario para el trabajador
                    if (tblresumen1 != null)
                    {
                        // Whole-day defaults, kept only when the schedule line below is not found.
                        horai = fecha.Add(TimeSpan.Parse("00:00"));
                        horaf = fecha.Add(TimeSpan.Parse("23:59"));
                        numpermisos = tblresumen1.numeropermisos;
                        // Both counts come from creahoras: permission pairs and punches stored in
                        // slots.
                        numtimbradas = tblresumen1.numtimbradas;
                        //Comprobar si ha hecho horario, ya sea flexible o rigido, ver la cantidad de timbradas para poder dar estas como validas
                        if (numtimbradas > 1)
                        {

                            // An odd count drops the last unpaired punch: 5 punches give 2 pairs,
                            // 6 give 3.
                            if (numtimbradas % 2 == 1)
                            {
                                n = (numtimbradas - 1) / 2;
                            }
                            else
                            {
                                n = numtimbradas / 2;
                            }

                            //Pone el numero maximo de timbradas en caso de recibir mas del limite del sistema
                            if (n > 10)
                            {
                                // 10 pairs fill all 20 slots, the most the summary holds.
                                n = 10;
                            }

                            //Obtenemos cuantas timbradas realizo en el horario asignado
                            connection2.Open();
                            // Reads the schedule line chosen by creahoras; its entry and exit
                            // times define horai, horaf and the scheduled totals.
                            cmd2.CommandText = "select numerotimbradas, CAST(entrada1 AS VARCHAR) as entrada1, CAST(salida1 AS VARCHAR) as salida1, CAST(entrada2 AS VARCHAR) as entrada2, " +
                                "CAST(salida2 AS VARCHAR) as salida2, CAST(entrada3 AS VARCHAR) as entrada3, CAST(salida3 AS VARCHAR) as salida3, CAST(entrada4 AS VARCHAR) as entrada4, " +
                                "CAST(salida4 AS VARCHAR) as salida4, CAST(entrada5 AS VARCHAR) as entrada5, CAST(salida5 AS VARCHAR) as salida5, CAST(entrada6 AS VARCHAR) as entrada6, " +
                                "CAST(salida6 AS VARCHAR) as salida6, CAST(entrada7 AS VARCHAR) as entrada7, CAST(salida7 AS VARCHAR) as salida7, CAST(entrada8 AS VARCHAR) as entrada8, " +
                                "CAST(salida8 AS VARCHAR) as salida8, CAST(entrada9 AS VARCHAR) as entrada9, CAST(salida9 AS VARCHAR) as salida9, CAST(entrada10 AS VARCHAR) as entrada10, " +
                                "CAST(salida10 AS VARCHAR) as salida10 from tblitemhorario where id = " + ihcodigo;
                            cmd2.CommandType = CommandType.Text;
                            cmd2.Connection = connection2;
                            reader1 = cmd2.ExecuteReader();
                            if (reader1.HasRows)
                            {
                                while (reader1.Read())
                                {
                                    // numerotimbradas counts punches, so halving gives scheduled
                                    // segments; horai is the first entry and horaf the exit of the
                                    // last segment. Example: 4 punches give 2 segments, and horaf
                                    // comes from salida2.
                                    timbradashorario = (int)reader1["numerotimbradas"] / 2;
                                    horai = fecha.Add(TimeSpan.Parse(((string)reader1["entrada1"])));
                                    horaf = fecha.Add(TimeSpan.Parse((string)reader1["salida" + timbradashorario]));

                                    // An end before the start means the schedule crosses midnight.
                                    if (horaf < horai)
                                    {
                                        horaf = horaf.AddDays(1);
                                    }

                                    // 23:59 is read as the end of the day: horaf becomes midnight
                                    // after fecha.
                                    if (horaf.TimeOfDay == TimeSpan.Parse("23:59"))
                                    {
                                        horaf = fecha.AddDays(1);
                                    }

                                    // Sums each scheduled segment into horasnormalespaga, rolling
                                    // any exit before its entry into the next day. Example: 08:00
                                    // to 12:00 and 13:00 to 17:00 give 08:00:00.
                                    for (int i = 1; i <= timbradashorario; i++)
                                    {
                                        DateTime salida = fecha.Add(TimeSpan.Parse(((string)reader1["salida" + i])));
                                        if (salida.TimeOfDay == TimeSpan.Parse("23:59"))
                                        {
                                            salida = fecha.AddDays(1);
                                        }
                                        DateTime entrada = fecha.Add(TimeSpan.Parse(((string)reader1["entrada" + i])));
                                        if (salida < entrada)
                                        {
                                            salida = salida.AddDays(1);
                                        }

                                        // horasnormalespaga is what ends up saved as the summary's
                                        // tiempoesperado.
                                        horasnormalespaga += salida.Subtract(entrada);

                                        //Verificamos si el horario es nocturno para obtener las horas entre 19:00 y 06:00
                                        if (esnocturna)
                                        {
                                            // For night schedules, times earlier than horai are
                                            // moved to the next day so the line reads as one
                                            // continuous shift.
                                            if (entrada < horai)
                                            {
                                                entrada = entrada.AddDays(1);
                                                if (i >= 2) { horariomismodia = false; }
                                            }
                                            if (salida < horai)
                                            {
                                                salida = salida.AddDays(1);
                                                horariomismodia = false;
                                            }

                                            // When the schedule ends by 06:00 next day, each
                                            // segment's night overlap is cut at horaf, otherwise
                                            // at that 06:00; it never starts before horai or
                                            // before 19:00. Example: a 22:00 to 06:00 line starts
                                            // after 19:00 and ends at horaf, giving 8 hours; a
                                            // 17:00 to 01:00 line starts before 19:00 and gives
                                            // salida minus 19:00, 6 hours.
                                            if (horaf <= horafinjornadad)
                                            {
                                                if (salida <= horaf)
                                                {
                                                    if (salida > horaijornada)
                                                    {
                                                        if (entrada > horaijornada)
                                                        {
                                                            if (entrada >= horai)
                                                            {
                                                                horasnocturnashorario += salida - entrada;
                                                            }
                                                            else
                                                            {
                                                                horasnocturnashorario += salida - horai;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (horaijornada >= horai)
                                                            {
                                                                horasnocturnashorario += salida - horaijornada;
                                                            }
                                                            else
                                                            {
                                                                horasnocturnashorario += salida - horai;
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Segment ending after horaf: its night part is cut
                                                    // at horaf.
                                                    if (entrada < horaf)
                                                    {
                                                        if (entrada > horaijornada)
                                                        {
                                                            if (entrada >= horai)
                                                            {
                                                                horasnocturnashorario += horaf - entrada;
                                                            }
                                                            else
                                                            {
                                                                horasnocturnashorario += salida - horai;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (horaf > horaijornada)
                                                            {
                                                                if (horaijornada >= horai)
                                                                {
                                                                    horasnocturnashorario += horaf - horaijornada;
                                                                }
                                                                else
                                                                {
                                                                    horasnocturnashorario += horaf - horai;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Schedule running past 06:00 next day: the
                                                // segment's night part ends at that 06:00 or at its
                                                // exit, whichever comes first.
                                                if (salida <= horafinjornadad)
                                                {
                                                    if (salida > horaijornada)
                                                    {
                                                        if (entrada > horaijornada)
                                                        {
                                                            if (entrada >= horai)
                                                            {
                                                                if (salida <= horaf)
                                                                {
                                                                    horasnocturnashorario += salida - entrada;
                                                                }
                                                                else
                                                                {
                                                                    horasnocturnashorario += horaf - entrada;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                horasnocturnashorario += salida - horai;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (horaijornada >= horai)
                                                            {
                                                                horasnocturnashorario += salida - horaijornada;
                                                            }
                                                            else
                                                            {
                                                                horasnocturnashorario += salida - horai;
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (entrada < horafinjornadad)
                                                    {
                                                        if (entrada > horaijornada)
                                                        {
                                                            if (entrada >= horai)
                                                            {
                                                                horasnocturnashorario += horafinjornadad - entrada;
                                                            }
                                                            else
                                                            {
                                                                horasnocturnashorario += horafinjornadad - horai;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (horafinjornadad > horaijornada)
                                                            {
                                                                if (horaijornada >= horai)
                                                                {
                                                                    horasnocturnashorario += horafinjornadad - horaijornada;
                                                                }
                                                                else
                                                                {
                                                                    horasnocturnashorario += horafinjornadad - horai;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            reader1.Close();
                            connection2.Close();


                            //Obtenemos los colchones de entrada y salida del perfil del trabajador
                            colchonentrada = TimeSpan.Parse("00:00");
                            colchonsalida = TimeSpan.Parse("00:00");

                            connection2.Open();
                            // Per-employee cushions, whether intermediate lateness is checked,
                            // whether supplementary and extraordinary time is paid, and the caps
                            // on each.
                            cmd2.CommandText = "select CAST(colchonentrada AS VARCHAR) as colchonentrada, CAST(colchonsalida AS VARCHAR) as colchonsalida, atrasosintermedios, " +
                                "sepagasuplementarias, sepagaextraordinarias, CAST(topesuplementarias AS VARCHAR) as topesuplementarias, " +
                                "CAST(topeextraordinarias AS VARCHAR) as topeextraordinarias from tblpersonal where id = " + mpcodigo;
                            cmd2.CommandType = CommandType.Text;
                            cmd2.Connection = connection2;
                            reader1 = cmd2.ExecuteReader();
                            if (reader1.HasRows)
                            {
                                while (reader1.Read())
                                {
                                    colchonentrada = TimeSpan.Parse((string)reader1["colchonentrada"]);
                                    colchonsalida = TimeSpan.Parse((string)reader1["colchonsalida"]);
                                    atrasosintermedios = (bool)reader1["atrasosintermedios"];
                                    pagahorassuplementarias = (bool)reader1["sepagasuplementarias"];
                                    pagahorasextraordinarias = (bool)reader1["sepagaextraordinarias"];
                                    colchonsalida = TimeSpan.Parse((string)reader1["colchonsalida"]);
                                    topesuplementarias = TimeSpan.Parse((string)reader1["topesuplementarias"]);
                                    topeextraordinarias = TimeSpan.Parse((string)reader1["topeextraordinarias"]);
                                }
                            }
                            reader1.Close();
                            connection2.Close();

                            //Aplicamos el colchon de entrada y salida a las horas en el que el trabajador ha estado fuera de su horario asignado
                            ultimasalida = horai.Subtract(colchonentrada);
                            ultimaentrada = horaf.Add(colchonsalida);

                            //Calcular las horas en cada caso
                            for (int i = 1; i <= n; i++)
                            {
                                DateTime horats, horatse;

                                // Pair i uses slots 2i-1 (in) and 2i (out). When both punches
                                // carry the same code and that code is in noTerminales, the pair
                                // is skipped entirely, raw total included.
                                string terminal = tblresumen1.getTerminal(i * 2);
                                string terminalanterior = tblresumen1.getTerminal(i * 2 - 1);
                                if (terminal == terminalanterior)
                                {
                                    if (noTerminales.Contains(terminal))
                                        continue;
                                }
                                
                                horats = tblresumen1.getFechaHora(i * 2);
                                // An out punch at 23:59 becomes midnight.
                                if (horats.TimeOfDay == TimeSpan.Parse("23:59"))
                                {
                                    horats = horats.AddMinutes(1);
                                }

                                horatse = tblresumen1.getFechaHora((i * 2) - 1);

                                
                                // The raw total uses the punches before cushion adjustment; it
                                // drives the shortfall test, rest-day pay and totalhoras.
                                horastotalessignificativas = horastotalessignificativas + (horats - horatse);
                                // & on bools evaluates both sides but yields the same result as
                                // &&. Example: with ultimasalida 07:45 and horai 08:00, an in
                                // punch at 07:50 becomes 08:00.
                                if(horatse >= ultimasalida & horatse <= horai)
                                {
                                    horatse = horai;
                                }

                                if (horats >= ultimasalida & horats <= horai)
                                {
                                    horats = horai;
                                }

                                // With horaf 17:00 and a 10-minute exit cushion, an out punch at
                                // 17:05 becomes 17:00.
                                if (horats >= horaf & horats <= ultimaentrada)
                                {
                                    horats = horaf;
                                }

                                //Horas normales dentro del horario
                                if(horatse < horai)
                                {
                                    // Normal time is the overlap of the pair with horai to horaf.
                                    // Example: pair 07:30 to 17:30 against a schedule of 08:00 to
                                    // 17:00 gives 9 hours; a pair lying entirely before horai adds
                                    // nothing.
                                    if (horats >= horai)
                                    {
                                        if (horats <= horaf)
                                        {
                                            horasnormales += (horats - horai);
                                        }
                                        else
                                        {
                                            if (horats > horaf)
                                            {
                                                horasnormales += horaf - horai;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Pair starting inside the schedule: counted up to its end or
                                    // up to horaf, whichever is earlier.
                                    if (horatse < horaf)
                                    {
                                        if (horats <= horaf)
                                        {
                                            horasnormales += horats - horatse;
                                        }
                                        else
                                        {
                                            horasnormales += horaf - horatse;
                                        }
                                    }
                                }

                                //Horas nocturnas entre las 19:00 y las 06:00
                                if (horaf <= horafinjornadad)
                                {
                                    // Night time is the overlap of the pair with the band from
                                    // 19:00, or horai if later, up to horaf when the schedule ends
                                    // by 06:00 next day. Example: schedule 22:00 to 06:00, no
                                    // cushions, pair 21:50 to 06:00: the start is after 19:00 but
                                    // before horai, so horats minus horai gives 8 hours.
                                    if (horats <= horaf)
                                    {
                                        if (horats > horaijornada)
                                        {
                                            if (horatse > horaijornada)
                                            {
                                                if (horatse >= horai)
                                                {
                                                    horasnocturnas += horats - horatse;
                                                }
                                                else
                                                {
                                                    horasnocturnas += horats - horai;
                                                }
                                            }
                                            else
                                            {
                                                if (horaijornada >= horai)
                                                {
                                                    horasnocturnas += horats - horaijornada;
                                                }
                                                else
                                                {
                                                    horasnocturnas += horats - horai;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Pair ending after horaf: its night part is cut at horaf.
                                        if (horatse < horaf)
                                        {
                                            if (horatse > horaijornada)
                                            {
                                                if (horatse >= horai)
                                                {
                                                    horasnocturnas += horaf - horatse;
                                                }
                                                else
                                                {
                                                    horasnocturnas += horats - horai;
                                                }
                                            }
                                            else
                                            {
                                                if (horaf > horaijornada)
                                                {
                                                    if (horaijornada >= horai)
                                                    {
                                                        horasnocturnas += horaf - horaijornada;
                                                    }
                                                    else
                                                    {
                                                        horasnocturnas += horaf - horai;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Schedule ending after 06:00 next day: the band ends at that
                                    // 06:00 instead of horaf.
                                    if (horats <= horafinjornadad)
                                    {
                                        if (horats > horaijornada)
                                        {
                                            if (horatse > horaijornada)
                                            {
                                                if (horatse >= horai)
                                                {
                                                    if (horats <= horaf)
                                                    {
                                                        horasnocturnas += horats - horatse;
                                                    }
                                                    else
                                                    {
                                                        horasnocturnas += horaf - horatse;
                                                    }
                                                }
                                                else
                                                {
                                                    if (horats < horai)
                                                    {
                                                        horasnocturnas += horats - horatse;
                                                    }
                                                    else
                                                    {
                                                        horasnocturnas += horats - horai;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (horaijornada >= horai)
                                                {
                                                    horasnocturnas += horats - horaijornada;
                                                }
                                                else
                                                {
                                                    horasnocturnas += horats - horai;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (horatse < horafinjornadad)
                                        {
                                            if (horatse > horaijornada)
                                            {
                                                if (horatse >= horai)
                                                {
                                                    horasnocturnas += horafinjornadad - horatse;
                                                }
                                                else
                                                {
                                                    horasnocturnas += horafinjornadad - horai;
                                                }
                                            }
                                            else
                                            {
                                                if (horafinjornadad > horaijornada)
                                                {
                                                    if (horaijornada >= horai)
                                                    {
                                                        horasnocturnas += horafinjornadad - horaijornada;
                                                    }
                                                    else
                                                    {
                                                        horasnocturnas += horafinjornadad - horai;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                //Horas trabajadas antes de la entrada con colchon
                                colchonentradasupl = false;
                                colchonentradaextra = false;
                                // Time before ultimasalida is overtime: the part before 06:00 on
                                // fecha is extraordinary, the part from 06:00 supplementary. When
                                // the pair runs past ultimasalida it is counted up to horai,
                                // cushion included, and a flag records which bucket took it.
                                // Example: horai 08:00, 15-minute cushion, pair 06:30 to 12:00
                                // adds 01:30 supplementary and sets colchonentradasupl.
                                if (horatse < ultimasalida)
                                {
                                    if (horats < ultimasalida)
                                    {
                                        if (horatse < horafinjornada)
                                        {
                                            if (horats < horafinjornada)
                                            {
                                                horasextraordinarias += horats - horatse;
                                            }
                                            else
                                            {
                                                horassuplementarias += horats - horafinjornada;
                                                horasextraordinarias += horafinjornada - horatse;
                                            }
                                        }
                                        else
                                        {
                                            horassuplementarias += horats - horatse;
                                        }
                                    }
                                    else
                                    {
                                        // ultimasalida at or before 06:00: the whole span up to
                                        // horai is extraordinary.
                                        if (ultimasalida <= horafinjornada)
                                        {
                                            horasextraordinarias += horai - horatse;
                                            colchonentradaextra = true;
                                        }
                                        else
                                        {
                                            if (horatse < horafinjornada)
                                            {
                                                horassuplementarias += horai - horafinjornada;
                                                colchonentradasupl = true;
                                                horasextraordinarias += horafinjornada - horatse;
                                            }
                                            else
                                            {
                                                horassuplementarias += horai - horatse;
                                                colchonentradasupl = true;
                                            }
                                        }
                                    }
                                }

                                //Horas trabajadas despues de la salida con colchon
                                horasdiurnas = false;
                                colchonsalidasupl = false;
                                colchonsalidaextra = false;
                                // Time after ultimaentrada is overtime counted from horaf: up to
                                // midnight after fecha it is supplementary, from midnight to 06:00
                                // next day extraordinary, then supplementary again. horasdiurnas
                                // records that after-exit time was found. Example: horaf 17:00,
                                // 10-minute cushion, pair 08:00 to 19:30 adds 02:30 supplementary.
                                if (horats > ultimaentrada)
                                {
                                    // Pair ending after midnight at the end of fecha.
                                    if (horats > horafindt)
                                    {
                                        if (horaf > horafindt)
                                        {
                                            if (horaf <= horafinjornadad)
                                            {
                                                if (horats <= horafinjornadad)
                                                {
                                                    horasextraordinarias += horats - horaf;
                                                    horasdiurnas = true;
                                                    colchonsalidaextra = true;
                                                }
                                                else
                                                {
                                                    horasextraordinarias += horafinjornadad - horaf;
                                                    colchonsalidasupl = true;
                                                    horassuplementarias += horats - horafinjornadad;
                                                    horasdiurnas = true;
                                                }
                                            }
                                            else
                                            {
                                                horassuplementarias += horats - horaf;
                                                colchonsalidasupl = true;
                                                horasdiurnas = true;
                                            }
                                        }
                                        else
                                        {
                                            // Schedule ending before midnight: supplementary runs
                                            // from horaf or the in punch, whichever is later, up
                                            // to midnight, then extraordinary until 06:00 next
                                            // day.
                                            if (horatse > horaf)
                                            {
                                                if (horatse <= horafindt)
                                                {
                                                    horassuplementarias += horafindt - horatse;
                                                }
                                                else
                                                {
                                                    horassuplementarias += horats - horatse;
                                                }
                                            }
                                            else
                                            {
                                                horassuplementarias += horafindt - horaf;
                                            }
                                            if (horats <= horafinjornadad)
                                            {
                                                horasextraordinarias += horats - horafindt;
                                                colchonsalidaextra = true;
                                                horasdiurnas = true;
                                            }
                                            else
                                            {
                                                horasextraordinarias += horafinjornadad - horafindt;
                                                colchonsalidasupl = true;
                                                horassuplementarias += horats - horafinjornadad;
                                                horasdiurnas = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Pair ending before midnight: all its after-exit time is
                                        // supplementary.
                                        if (horatse > horaf)
                                        {
                                            horassuplementarias += horats - horatse;
                                            colchonsalidasupl = true;
                                            horasdiurnas = true;
                                        }
                                        else
                                        {
                                            horassuplementarias += horats - horaf;
                                            colchonsalidasupl = true;
                                            horasdiurnas = true;
                                        }
                                    }
                                }
                            }

                            // Rest or holiday: every bucket is cleared and lateness reset, and the
                            // raw total is paid as extraordinary time; hatrabajado later sets
                            // sabdomfer to 1.
                            if (periodovacaciones)
                            {
                                hatrabajado = true;

                                //Si tiene timbradas en fin de semana o festividad se las damos en horas extraordinarias
                                if (pagaferiado)
                                {
                                    horasextraordinarias = horastotalessignificativas;
                                }
                                else
                                {
                                    horasextraordinarias = TimeSpan.Parse("00:00");
                                }

                                horasnormales = TimeSpan.Parse("00:00");
                                horasnocturnas = TimeSpan.Parse("00:00");
                                horassuplementarias = TimeSpan.Parse("00:00");
                                tiempoatrasot = TimeSpan.Parse("00:00");
                                tiempoatrasot1 = TimeSpan.Parse("00:00");
                                tiempoatrasot2 = TimeSpan.Parse("00:00");
                                natrasos = 0;
                                marcaatraso = false;
                            }
                            else
                            {                                
                                // Arrival lateness is judged against horai plus the tolerance but
                                // measured from horai. Example: horai 08:00, tolerance 00:05,
                                // first punch 08:12 gives 12 minutes late and one late arrival;
                                // 08:04 gives none. Slot 1 is used even when its pair was skipped
                                // above.
                                horaiconlimite = horai.Add(toleranciaatraso);
                                natrasos = 0;
                                marcaatraso = false;
                                tiempoatrasot = TimeSpan.Parse("00:00");
                                tiempoatrasot1 = TimeSpan.Parse("00:00");
                                tiempoatrasot2 = TimeSpan.Parse("00:00");

                                //Verificar primer trabajo, cuantas timbradas hizo
                                DateTime fechaTerminal = tblresumen1.getFechaHora(1);
                                if (fechaTerminal > horaiconlimite)
                                {
                                    tiempoatrasot += fechaTerminal - horai;
                                    tiempoatrasot1 = tiempoatrasot;
                                    natrasos++;
                                    marcaatraso = true;
                                }

                                //Verificar horarios intermedios sino comprobar entradas y salidas en intermedios
                                if (n >= 2 & timbradashorario >= 2)
                                {
                                    //Aqui se evaluan cuantos atrasos intermedios tuvo
                                    if (atrasosintermedios)
                                    {
                                        //Mientras no sea variable durante toda la jornada se comprueba que si hay atrasos
                                        if (intermediavariable == false)
                                        {
                                            // The intermediate check needs at least two actual
                                            // pairs and two scheduled segments and runs only when
                                            // the employee's atrasosintermedios is set. Fixed
                                            // breaks: for each return punch (slot 2j-1) and the
                                            // out punch before it (slot 2j-2), every scheduled
                                            // entry from the second on is tested; the schedule
                                            // line is queried again for each pair.
                                            for (int i = 2; i <= n; i++)
                                            {
                                                DateTime fechain = tblresumen1.getFechaHora((i * 2) - 1);
                                                DateTime fechaout = tblresumen1.getFechaHora((i * 2) - 2);

                                                connection2.Open();
                                                cmd2.CommandText = "select CAST(entrada1 AS VARCHAR) as entrada1, CAST(salida1 AS VARCHAR) as salida1, CAST(entrada2 AS VARCHAR) as entrada2, " +
                                                    "CAST(salida2 AS VARCHAR) as salida2, CAST(entrada3 AS VARCHAR) as entrada3, CAST(salida3 AS VARCHAR) as salida3, CAST(entrada4 AS VARCHAR) as entrada4, " +
                                                    "CAST(salida4 AS VARCHAR) as salida4, CAST(entrada5 AS VARCHAR) as entrada5, CAST(salida5 AS VARCHAR) as salida5, CAST(entrada6 AS VARCHAR) as entrada6, " +
                                                    "CAST(salida6 AS VARCHAR) as salida6, CAST(entrada7 AS VARCHAR) as entrada7, CAST(salida7 AS VARCHAR) as salida7, CAST(entrada8 AS VARCHAR) as entrada8, " +
                                                    "CAST(salida8 AS VARCHAR) as salida8, CAST(entrada9 AS VARCHAR) as entrada9, CAST(salida9 AS VARCHAR) as salida9, CAST(entrada10 AS VARCHAR) as entrada10, " +
                                                    "CAST(salida10 AS VARCHAR) as salida10 from tblitemhorario where id = " + ihcodigo;
                                                cmd2.CommandType = CommandType.Text;
                                                cmd2.Connection = connection2;
                                                reader1 = cmd2.ExecuteReader();
                                                if (reader1.HasRows)
                                                {
                                                    while (reader1.Read())
                                                    {
                                                        int c = 2;
                                                        for (; c <= timbradashorario; c++)
                                                        {
                                                            DateTime entrada = fecha.Add(TimeSpan.Parse((string)reader1["entrada" + System.Convert.ToString(c)]));
                                                            DateTime entradacol = entrada.Add(toleranciaatraso);
                                                            // Late when the return is after the entry plus
                                                            // tolerance and the out punch before that limit;
                                                            // lateness counts from the scheduled entry. Example:
                                                            // entry 13:00, tolerance 5 minutes, out at 12:00 and
                                                            // back at 13:20 give 20 minutes.
                                                            if (fechain > entradacol & fechaout < entradacol)
                                                            {
                                                                tiempoatrasot += fechain - entrada;
                                                                tiempoatrasot2 += fechain - entrada;
                                                                natrasos++;
                                                                marcaatraso = true;
                                                            }
                                                        }
                                                    }
                                                }
                                                reader1.Close();
                                                connection2.Close();
                                            }
                                        } else
                                        {
                                            // Variable breaks: each scheduled break, from the exit
                                            // of segment i-1 to the entry of segment i, is widened
                                            // by tolatrasosint on both sides, and actual breaks
                                            // are compared with its length.
                                            connection2.Open();
                                            cmd2.CommandText = "select CAST(entrada1 AS VARCHAR) as entrada1, CAST(salida1 AS VARCHAR) as salida1, CAST(entrada2 AS VARCHAR) as entrada2, " +
                                                "CAST(salida2 AS VARCHAR) as salida2, CAST(entrada3 AS VARCHAR) as entrada3, CAST(salida3 AS VARCHAR) as salida3, CAST(entrada4 AS VARCHAR) as entrada4, " +
                                                "CAST(salida4 AS VARCHAR) as salida4, CAST(entrada5 AS VARCHAR) as entrada5, CAST(salida5 AS VARCHAR) as salida5, CAST(entrada6 AS VARCHAR) as entrada6, " +
                                                "CAST(salida6 AS VARCHAR) as salida6, CAST(entrada7 AS VARCHAR) as entrada7, CAST(salida7 AS VARCHAR) as salida7, CAST(entrada8 AS VARCHAR) as entrada8, " +
                                                "CAST(salida8 AS VARCHAR) as salida8, CAST(entrada9 AS VARCHAR) as entrada9, CAST(salida9 AS VARCHAR) as salida9, CAST(entrada10 AS VARCHAR) as entrada10, " +
                                                "CAST(salida10 AS VARCHAR) as salida10 from tblitemhorario where id = " + ihcodigo;
                                            cmd2.CommandType = CommandType.Text;
                                            cmd2.Connection = connection2;
                                            reader1 = cmd2.ExecuteReader();
                                            if (reader1.HasRows)
                                            {
                                                while (reader1.Read())
                                                {
                                                    // c becomes 1 once a segment is found to cross
                                                    // midnight; from then on every later exit and entry
                                                    // is moved to the next day.
                                                    int c = 0;
                                                    for (int i = 2; i <= timbradashorario; i++)
                                                    {
                                                        DateTime entrada1, salida1, entrada2;
                                                        if (c == 0)
                                                        {
                                                            entrada1 = fecha.Add(TimeSpan.Parse((string)reader1["entrada" + System.Convert.ToString(i-1)]));
                                                            entrada2 = fecha.Add(TimeSpan.Parse((string)reader1["entrada" + System.Convert.ToString(i)]));
                                                            salida1 = fecha.Add(TimeSpan.Parse((string)reader1["salida" + System.Convert.ToString(i-1)]));

                                                            // An exit before its entry, or a next entry before
                                                            // that exit, means the day boundary was crossed.
                                                            if (salida1 < entrada1)
                                                            {
                                                                c = 1;
                                                                salida1 = salida1.AddDays(1);
                                                            }
                                                            if (entrada2 < salida1)
                                                            {
                                                                c = 1;
                                                                entrada2 = entrada2.AddDays(1);
                                                            }
                                                            else
                                                            {
                                                                if (c == 1)
                                                                {
                                                                    entrada2 = entrada2.AddDays(1);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            entrada2 = fecha.Add(TimeSpan.Parse((string)reader1["entrada" + System.Convert.ToString(i)]));
                                                            salida1 = fecha.Add(TimeSpan.Parse((string)reader1["salida" + System.Convert.ToString(i - 1)]));
                                                            entrada2 = entrada2.AddDays(1);
                                                            salida1 = salida1.AddDays(1);
                                                        }
                                                        

                                                        // entradacolb2 and salidacol1 bound the widened
                                                        // break window.
                                                        DateTime entradacolb2 = entrada2.Add(tolatrasosint);
                                                        DateTime salidacol1 = salida1.Subtract(tolatrasosint);

                                                        for (int j = 2; j <= n; j++)
                                                        {
                                                            DateTime fechain = tblresumen1.getFechaHora((j * 2) - 1);
                                                            DateTime fechaout = tblresumen1.getFechaHora((j * 2) - 2);

                                                            // An actual break inside the window lasting longer
                                                            // than the scheduled break plus toleranciaatraso is
                                                            // late by the excess over the scheduled break.
                                                            // Example: scheduled 12:00 to 13:00, tolatrasosint
                                                            // 00:30, tolerance 00:05; out 12:10 and back 13:25
                                                            // lie within 11:30 to 13:30 and last 01:15, over
                                                            // 01:05, so 15 minutes late.
                                                            if (fechaout >= salidacol1 & fechain <= entradacolb2)
                                                            {
                                                                if (fechain - fechaout > (entrada2 - salida1).Add(toleranciaatraso))
                                                                {
                                                                    tiempoatrasot += fechain - fechaout - (entrada2 - salida1);
                                                                    tiempoatrasot2 += fechain - fechaout - (entrada2 - salida1);
                                                                    natrasos++;
                                                                    marcaatraso = true;
                                                                    // Setting j past n ends the inner loop after the
                                                                    // first late break found.
                                                                    j = n + 1;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A return after the widened entry is late by the
                                                                // time past entradacolb2.
                                                                if (fechain > entradacolb2)
                                                                {
                                                                    tiempoatrasot += fechain - entradacolb2;
                                                                    tiempoatrasot2 += fechain - entradacolb2;
                                                                    natrasos++;
                                                                    marcaatraso = true;
                                                                }
                                                            }
                                                        }

                                                    }
                                                }
                                            }

                                            reader1.Close();
                                            connection2.Close();
                                        }
                                    }
                                }

                                //Evaluar si el atraso ha sido justificado
                                justificaatraso = false;
                                // An authorized justification for fecha clears all lateness, and
                                // the lateness time moves into tiempojustificado.
                                connection2.Open();
                                cmd2.CommandText = "select razon from tblsoljustatrasos where mpcodigo = " + mpcodigo + " and fecha = '" + fecha.ToString("yyyy-MM-dd HH:mm:ss") + "' and autorizado = 1";
                                cmd2.CommandType = CommandType.Text;
                                cmd2.Connection = connection2;
                                reader1 = cmd2.ExecuteReader();
                                if (reader1.HasRows)
                                {
                                    while (reader1.Read())
                                    {
                                        justificaatraso = true;
                                    }
                                }
                                reader1.Close();
                                connection2.Close();

                                if (justificaatraso)
                                {
                                    marcaatraso = false;
                                    natrasos = 0;
                                    esnovedad = false;
                                    tiempojustificado = tiempoatrasot;
                                    tiempoatrasot = TimeSpan.Parse("00:00");
                                    tiempoatrasot1 = TimeSpan.Parse("00:00");
                                    tiempoatrasot2 = TimeSpan.Parse("00:00");
                                }
                                else
                                {
                                    tiempojustificado = TimeSpan.Parse("00:00");
                                }

                                //HORAS NORMALES DIURNAS, evaluando colchones, atrasos y adelantados
                                if (horastotalessignificativas < tiempoesperado)
                                {
                                    //Falta por defecto no hizo la jornada completa
                                    horasfalta += tiempoesperado - horastotalessignificativas;
                                    // Shortfall: the raw total is below expected time, the gap
                                    // becomes horasfalta and overtime is cleared. Example:
                                    // expected 08:00 and 06:00 worked give 02:00 short. For night
                                    // schedules worked time is split between normal and night
                                    // time, with normal capped at expected minus scheduled night
                                    // time.
                                    esnovedad = true;
                                    // Comparing against the zero constant: some night time was
                                    // recorded.
                                    if (horasnocturnas != tiempototaltrabajado1)
                                    {
                                        if (esnocturna)
                                        {
                                            // Example: raw 06:00, night 02:00, normal 05:00,
                                            // expected 08:00, scheduled night 04:00: normal
                                            // becomes 04:00, which is not above 08:00 minus 04:00,
                                            // so nothing else changes.
                                            if (horasnocturnas < horasnormales)
                                            {
                                                horasnormales = horastotalessignificativas - horasnocturnas;
                                                if (horasnormales > tiempoesperado - horasnocturnashorario)
                                                {
                                                    horasnormales = tiempoesperado - horasnocturnashorario;
                                                    horasnocturnas = horastotalessignificativas - horasnormales;
                                                }
                                            }
                                            else
                                            {
                                                horasnormales = TimeSpan.Parse("00:00");
                                            }
                                        } 
                                        else
                                        {
                                            horasnocturnas = TimeSpan.Parse("00:00");
                                        }
                                    }
                                    else
                                    {
                                        horasnocturnas = TimeSpan.Parse("00:00");
                                    }
                                    horassuplementarias = TimeSpan.Parse("00:00");
                                    horasextraordinarias = TimeSpan.Parse("00:00");

                                }
                                else
                                {

                                    // Expected time met: no shortfall, and overtime and normal
                                    // time are rebalanced below.
                                    horasfalta = TimeSpan.Parse("00:00");
                                    esnovedad = false;

                                    // tiempototaltrabajado is the larger of scheduled paid time
                                    // and expected time. Example: scheduled 09:00 and expected
                                    // 08:00 give 09:00.
                                    if (horasnormales >= tiempoesperado)
                                    {
                                        if (horasnormalespaga > tiempoesperado)
                                        {
                                            tiempototaltrabajado = horasnormalespaga;
                                        }
                                        else
                                        {
                                            tiempototaltrabajado = tiempoesperado;
                                        }

                                        // With extrasdescanso, day-shift normal time beyond that
                                        // total moves to supplementary.
                                        if (extrasdescanso)
                                        {
                                            //Calculo de las horas de descanso
                                            if (horasnormales > tiempototaltrabajado & !esnocturna)
                                            {
                                                horassuplementarias += horasnormales - tiempototaltrabajado;
                                            }
                                        }


                                        // Scheduled time not covered by normal time is taken back
                                        // out of supplementary first, then extraordinary. Example:
                                        // scheduled 09:00, normal 08:30, supplementary 01:00:
                                        // 00:30 is removed and 00:30 supplementary remains.
                                        if (horasnormales < horasnormalespaga)
                                        {
                                            horastrabajadas = horasnormalespaga - horasnormales;
                                            horasrestantes = horastrabajadas;
                                            // Both operands are compared with the zero constant,
                                            // so the offset runs only when both are nonzero.
                                            if (horassuplementarias != tiempototaltrabajado1 & horasrestantes != tiempototaltrabajado1)
                                            {
                                                if (horasrestantes < horassuplementarias)
                                                {
                                                    horassuplementarias -= horastrabajadas;
                                                    horastrabajadas = tiempototaltrabajado1;
                                                    horasrestantes = TimeSpan.Parse("00:00");
                                                }
                                                else
                                                {
                                                    horasrestantes -= horassuplementarias;
                                                    horastrabajadas = horasrestantes;
                                                    horasrestantes = horastrabajadas;
                                                    horassuplementarias = TimeSpan.Parse("00:00");
                                                }
                                            }

                                            if (horasextraordinarias != tiempototaltrabajado1 & horasrestantes != tiempototaltrabajado1)
                                            {
                                                if (horasrestantes < horasextraordinarias)
                                                {
                                                    horasextraordinarias -= horastrabajadas;
                                                    horastrabajadas = TimeSpan.Parse("00:00");
                                                }
                                                else
                                                {
                                                    horasrestantes -= horasextraordinarias;
                                                    horastrabajadas = horasrestantes;
                                                    horasrestantes = horastrabajadas;
                                                    horasextraordinarias = TimeSpan.Parse("00:00");
                                                }
                                            }
                                        }
                                        // Day shifts are then paid exactly the expected time as
                                        // normal time.
                                        if (!esnocturna)
                                        {
                                            horasnormales = tiempoesperado;
                                        }
                                    }

                                    // Day shift, or night shift with after-exit time: missing
                                    // normal time is filled from supplementary first, then
                                    // extraordinary. Example: expected 08:00, scheduled time equal
                                    // to it, normal 07:00, supplementary 02:00 give normal 08:00
                                    // and supplementary 01:00.
                                    if(!esnocturna | esnocturna & horasdiurnas)
                                    {
                                        if (horasnormales < tiempoesperado)
                                        {
                                            // horasrestantes is reset only when scheduled time
                                            // does not exceed expected; otherwise it keeps the
                                            // value left by the offset above.
                                            horaspendientes = tiempoesperado - horasnormales;
                                            if (horasnormalespaga > tiempoesperado)
                                            {
                                                horastrabajadas = horasnormalespaga - tiempoesperado;
                                            }
                                            else
                                            {
                                                horasrestantes = TimeSpan.Parse("00:00");
                                                horastrabajadas = horasrestantes;
                                            }

                                            //Se completan las horas normales con las suplementarias y extraordinarias
                                            if (horassuplementarias != tiempototaltrabajado1)
                                            {
                                                if (horaspendientes < horassuplementarias)
                                                {
                                                    horassuplementarias -= horaspendientes;
                                                    if (horasrestantes > horassuplementarias)
                                                    {
                                                        horassuplementarias = TimeSpan.Parse("00:00");
                                                    }
                                                    else
                                                    {
                                                        horassuplementarias -= horasrestantes;
                                                    }
                                                    horasnormales += horaspendientes;
                                                }
                                                else
                                                {
                                                    horaspendientes -= horassuplementarias;
                                                    horasnormales += horassuplementarias;
                                                    horassuplementarias = TimeSpan.Parse("00:00");
                                                    if (horaspendientes < horasextraordinarias)
                                                    {
                                                        horasextraordinarias -= horaspendientes;
                                                        if (horasrestantes > horasextraordinarias)
                                                        {
                                                            horasextraordinarias = TimeSpan.Parse("00:00");
                                                        }
                                                        else
                                                        {
                                                            horasextraordinarias -= horasrestantes;
                                                        }
                                                        horasnormales += horaspendientes;
                                                    }
                                                    else
                                                    {
                                                        horasnormales += horasextraordinarias;
                                                        horasextraordinarias = TimeSpan.Parse("00:00");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (horasextraordinarias != tiempototaltrabajado1)
                                                {
                                                    if (horaspendientes < horasextraordinarias)
                                                    {
                                                        horasextraordinarias -= horaspendientes;
                                                        if (horasrestantes > horasextraordinarias)
                                                        {
                                                            horasextraordinarias = TimeSpan.Parse("00:00");
                                                        }
                                                        else
                                                        {
                                                            horasextraordinarias -= horasrestantes;
                                                        }
                                                        horasnormales += horaspendientes;
                                                    }
                                                    else
                                                    {
                                                        horasnormales += horasextraordinarias;
                                                        horasextraordinarias = TimeSpan.Parse("00:00");
                                                    }
                                                }
                                            }

                                            // Still short while the raw total exceeds expected:
                                            // normal time is raised to expected.
                                            if (horasnormales < tiempoesperado)
                                            {
                                                if (horastotalessignificativas > tiempoesperado)
                                                {
                                                    horasnormales = tiempoesperado;
                                                }
                                            }
                                        }
                                    }

                                    // Night schedules: normal time excludes night time, and night
                                    // time above the scheduled night time is moved out.
                                    if (horasnocturnas != tiempototaltrabajado1)
                                    {
                                        if (esnocturna)
                                        {
                                            if (horasnocturnas < horasnormales)
                                            {
                                                horasnormales -= horasnocturnas;
                                            }
                                            else
                                            {
                                                horasnormales = TimeSpan.Parse("00:00");
                                            }

                                            // Excess night time becomes supplementary when the
                                            // schedule stays within one day and extraordinary when
                                            // it crosses midnight, only with extrasdescanso; night
                                            // time is then capped at the scheduled amount.
                                            // Example: scheduled night 08:00 and 09:00 recorded
                                            // move 01:00 out.
                                            if (horasnocturnas > horasnocturnashorario)
                                            {
                                                if (extrasdescanso)
                                                {
                                                    if (horariomismodia)
                                                    {
                                                        horassuplementarias += horasnocturnas - horasnocturnashorario;
                                                    }
                                                    else
                                                    {
                                                        horasextraordinarias += horasnocturnas - horasnocturnashorario;
                                                    }
                                                }
                                                horasnocturnas = horasnocturnashorario;
                                                // After the cap, any gap to expected is filled from
                                                // supplementary, then extraordinary, moving the
                                                // filled time into normal.
                                                if (horasnocturnas + horasnormales < tiempoesperado)
                                                {
                                                    horasfalta = tiempoesperado - (horasnocturnas + horasnormales);
                                                    if (horassuplementarias > TimeSpan.Parse("00:00"))
                                                    {
                                                        if (horassuplementarias > horasfalta)
                                                        {
                                                            horasnormales += horasfalta;
                                                            horassuplementarias -= horasfalta;
                                                            horasfalta = TimeSpan.Parse("00:00");
                                                        }
                                                        else
                                                        {
                                                            horasnormales += horassuplementarias;
                                                            horasfalta -= horassuplementarias;
                                                            horassuplementarias = TimeSpan.Parse("00:00");
                                                        }
                                                    }
                                                    if (horasextraordinarias > TimeSpan.Parse("00:00"))
                                                    {
                                                        if (horasextraordinarias > horasfalta)
                                                        {
                                                            horasnormales += horasfalta;
                                                            horasextraordinarias -= horasfalta;
                                                            horasfalta = TimeSpan.Parse("00:00");
                                                        }
                                                        else
                                                        {
                                                            horasnormales += horasextraordinarias;
                                                            horasfalta -= horasextraordinarias;
                                                            horasextraordinarias = TimeSpan.Parse("00:00");
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Exactly expected in total: night time becomes the
                                                // scheduled night time, at most expected, and normal
                                                // time the rest.
                                                if (horasnocturnas + horasnormales == tiempoesperado)
                                                {
                                                    if (horasnocturnashorario > tiempoesperado)
                                                    {
                                                        horasnocturnas = tiempoesperado;
                                                    }
                                                    else
                                                    {
                                                        horasnocturnas = horasnocturnashorario;
                                                    }
                                                    horasnormales = tiempoesperado - horasnocturnas;
                                                }
                                                else
                                                {
                                                    // Night time equal to the schedule but normal time
                                                    // short: normal is raised to fill expected, taken
                                                    // from supplementary when there is any.
                                                    if (horasnocturnas == horasnocturnashorario)
                                                    {
                                                        if (horasnormales < tiempoesperado - horasnocturnas)
                                                        {
                                                            if (horassuplementarias > TimeSpan.Parse("00:00"))
                                                            {
                                                                horassuplementarias -= tiempoesperado - horasnocturnas - horasnormales;
                                                            }
                                                            horasnormales = tiempoesperado - horasnocturnas;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Night time below the schedule: supplementary time
                                                        // is moved into night time up to the scheduled
                                                        // amount.
                                                        if (horasnocturnas < horasnocturnashorario)
                                                        {
                                                            if (horassuplementarias > TimeSpan.Parse("00:00"))
                                                            {
                                                                if (horasnocturnashorario - horasnocturnas < horassuplementarias)
                                                                {
                                                                    horassuplementarias -= horasnocturnashorario - horasnocturnas;
                                                                    horasnocturnas = horasnocturnashorario;
                                                                }
                                                                else
                                                                {
                                                                    horasnocturnas += horassuplementarias;
                                                                    horassuplementarias = TimeSpan.Parse("00:00");
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            horasnocturnas = TimeSpan.Parse("00:00");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // One or no punches. Absence is set only with no punches, no rest or
                            // holiday, and an employee whose timbra flag is set; every hour bucket
                            // stays zero.
                            if (numtimbradas == 0 & !periodovacaciones & timbra)
                            {
                                esfalta = true;
                            }
                            else
                            {
                                esfalta = false;
                                // Rest or holiday without punches sets semuestra to 0; any rest or
                                // holiday sets hatrabajado.
                                if (numtimbradas == 0 & periodovacaciones)
                                {
                                    tblresumen1.semuestra = 0;
                                }
                                if (periodovacaciones)
                                {
                                    hatrabajado = true;
                                }
                            }
                        }

                        //Calculamos el total de tiempo de las horas trabajadas
                        tiempotrabajo = horasnormales + horasnocturnas + horassuplementarias + horasextraordinarias;
                        // tiempotrabajo is summed before cushion removal, the permission case,
                        // caps and tops, so it can exceed the buckets finally saved. Any lateness
                        // marks the day as a novelty.
                        if (marcaatraso)
                        {
                            esnovedad = true;
                        }

                        //------------ Quitar colchon de entrada
                        if (quitacolentrada)
                        {
                            // Entry cushion removal uses the flags from the last pair classified,
                            // since they are reset for each pair; a bucket smaller than the
                            // cushion becomes zero. Example: supplementary 01:30 with a 15-minute
                            // cushion gives 01:15.
                            if (colchonentradasupl)
                            {
                                if (horassuplementarias >= colchonentrada)
                                {
                                    horassuplementarias -= colchonentrada;
                                }
                                else
                                {
                                    horassuplementarias = tiempototaltrabajado1;
                                }
                            }
                            if (colchonentradaextra)
                            {
                                if (horasextraordinarias >= colchonentrada)
                                {
                                    horasextraordinarias -= colchonentrada;
                                }
                                else
                                {
                                    horasextraordinarias = tiempototaltrabajado1;
                                }
                            }
                        }

                        //--------- Quitar colchon de salida
                        if(quitacolsalida)
                        {
                            // Same rule for the exit cushion, using the after-exit flags of the
                            // last pair.
                            if (colchonsalidasupl)
                            {
                                if (horassuplementarias >= colchonsalida)
                                {
                                    horassuplementarias -= colchonsalida;
                                }
                                else
                                {
                                    horassuplementarias = tiempototaltrabajado1;
                                }
                            }
                            if (colchonsalidaextra)
                            {
                                if (horasextraordinarias >= colchonsalida)
                                {
                                    horasextraordinarias -= colchonsalida;
                                }
                                else
                                {
                                    horasextraordinarias = tiempototaltrabajado1;
                                }
                            }
                        }

                        // Exactly two stored punches and one permission pair: overtime and night
                        // time are cleared and normal time is set to expected.
                        if (tblresumen1.numtimbradas == 2 & numpermisos == 1)
                        {
                            horassuplementarias = tiempototaltrabajado1;
                            horasextraordinarias = tiempototaltrabajado1;
                            horasnocturnas = tiempototaltrabajado1;
                            horasnormales = tiempoesperado;
                        }


                        TimeSpan shorasextrastopecero = TimeSpan.Parse("00:00");
                        bool esautorizada = false;

                        // When either kind of overtime is unpaid for this employee, an approved
                        // paid request with second authorization for fecha turns both payments on
                        // and sets both caps and the shared budget to the requested hours; with
                        // several rows the last one read wins.
                        if (!pagahorasextraordinarias || !pagahorassuplementarias)
                        {
                            connection2.Open();
                            cmd2.CommandText = "select cast(horassolicitud as varchar) as horassolicitud from tblhorasextras where mpcodigo=" + mpcodigo + " and fecha='" + fecha.ToString("yyyy-MM-dd") +
                                "' and tiposolicitud='Pagadas' and segundaautorizacion=1";
                            cmd2.CommandType = CommandType.Text;
                            cmd2.Connection = connection2;
                            reader1 = cmd2.ExecuteReader();
                            if (reader1.HasRows)
                            {
                                while (reader1.Read())
                                {
                                    esautorizada = true;
                                    pagahorassuplementarias = true;
                                    pagahorasextraordinarias = true;

                                    topesuplementarias = TimeSpan.Parse(((string)reader1["horassolicitud"]));
                                    topeextraordinarias = TimeSpan.Parse(((string)reader1["horassolicitud"]));
                                    shorasextrastopecero = TimeSpan.Parse(((string)reader1["horassolicitud"]));
                                }
                            }
                            reader1.Close();
                            connection2.Close();
                        }


                        //TIEMPOS MAXIMOS
                        if (tiempomaximonormales > TimeSpan.Parse("00:00"))
                        {
                            // Schedule maxima from tblhorarios; zero means no cap.
                            if (horasnormales > tiempomaximonormales)
                            {
                                horasnormales = tiempomaximonormales;
                            }
                        }

                        if (tiempomaximonocturnas > TimeSpan.Parse("00:00"))
                        {
                            if (horasnocturnas > tiempomaximonocturnas)
                            {
                                horasnocturnas = tiempomaximonocturnas;
                            }
                        }

                        if (tiempomaximosuplementarias > TimeSpan.Parse("00:00"))
                        {
                            if (horassuplementarias > tiempomaximosuplementarias)
                            {
                                horassuplementarias = tiempomaximosuplementarias;
                            }
                        }

                        if (tiempomaximoextraordinarias > TimeSpan.Parse("00:00"))
                        {
                            if (horasextraordinarias > tiempomaximoextraordinarias)
                            {
                                horasextraordinarias = tiempomaximoextraordinarias;
                            }
                        }


                        //TOPES
                        if (topesuplementarias > TimeSpan.Parse("00:00"))
                        {
                            // Tops from tblpersonal, or from the request, cap each bucket.
                            if (horassuplementarias > topesuplementarias)
                            {
                                horassuplementarias = topesuplementarias;
                            }

                            // With an authorized request, supplementary time uses up the budget
                            // first. Example: request 03:00, supplementary 02:00 and extraordinary
                            // 02:00 leave 01:00, so extraordinary becomes 01:00.
                            if (shorasextrastopecero > TimeSpan.Parse("00:00") & esautorizada)
                                shorasextrastopecero = shorasextrastopecero - horassuplementarias;
                        }

                        if (topeextraordinarias > TimeSpan.Parse("00:00"))
                        {
                            if (horasextraordinarias > topeextraordinarias)
                            {
                                horasextraordinarias = topeextraordinarias;
                            }

                            if (horasextraordinarias > shorasextrastopecero & esautorizada)
                            {
                                horasextraordinarias = shorasextrastopecero;
                            }
                        }

                        // Unpaid kinds are zeroed last, after every cap.
                        if (!pagahorassuplementarias)
                        {
                            horassuplementarias = TimeSpan.Parse("00:00");
                        }

                        if (!pagahorasextraordinarias)
                        {
                            horasextraordinarias = TimeSpan.Parse("00:00");
                        }

                        // Bool flags are stored as 0 or 1.
                        tblresumen1.tienenovedad = Convert.ToInt32(esnovedad);
                        tblresumen1.esfalta = esfalta;
                        tblresumen1.totalhoras = horastotalessignificativas;
                        tblresumen1.tiempotrabajo = tiempotrabajo;
                        // The summary's tiempoesperado receives the scheduled paid time rather
                        // than the expected-time parameter, and totalhoras the raw total.
                        tblresumen1.tiempoesperado = horasnormalespaga;
                        tblresumen1.horasfalta = horasfalta;
                        tblresumen1.horasnormales = horasnormales;
                        tblresumen1.horasnocturnas = horasnocturnas;
                        tblresumen1.horassuplementarias = horassuplementarias;
                        tblresumen1.horasextraordinarias = horasextraordinarias;
                        tblresumen1.hayatraso = Convert.ToInt32(marcaatraso);
                        tblresumen1.numatrasos = natrasos;
                        tblresumen1.sejustificaatraso = Convert.ToInt32(justificaatraso);
                        tblresumen1.tiempoatraso = tiempoatrasot;
                        tblresumen1.tiempoatraso1 = tiempoatrasot1;
                        tblresumen1.tiempoatraso2 = tiempoatrasot2;
                        tblresumen1.tiempojustificadoatraso = tiempojustificado;
                        // Overwrites the sabdomfer value set by creahoras with the rest-day-worked
                        // flag.
                        tblresumen1.sabdomfer = Convert.ToInt32(hatrabajado);
                        // save inserts when id is 0 and updates otherwise, on connection2 and
                        // cmd2. Insert rethrows failures as a new Exception with the same message,
                        // so a deadlock there still matches the retry test below.
                        tblresumen1.save(connection2, cmd2);
                        retorno = 1;
                    }
                    

                    connection1.Close();

                    reintentar = true;
                }
                catch (Exception DeadlockE)
                {
                    Console.WriteLine(DeadlockE.Message);
                    Console.WriteLine(DeadlockE.StackTrace);
                    Console.WriteLine(cadena2);
                    // Same retry rule as the other stages: two retries after a random wait, then
                    // log and rethrow.
                    if (DeadlockE.Message.ToLower().Contains("deadlock") && --intentos > 0)
                    {
                        Console.WriteLine("Se produce en calchoras: " + DeadlockE.Message);
                        if (connection1.State == ConnectionState.Open)
                        {
                            connection1.Close();
                        }

                        if (connection2.State == ConnectionState.Open)
                        {
                            connection2.Close();
                        }

                        //Si salta la excepcion esperar hasta 5 segundos hasta el siguiente reintento
                        Random rand = new Random();
                        Thread.Sleep(rand.Next(1000, 5000));                        
                    }
                    else    
                    {
                        escribeerror(DeadlockE);
                        connection1.Dispose();
                        connection2.Dispose();
                        throw DeadlockE;
                    }
                }
            }
                      

            cmd1.Dispose();
            cmd2.Dispose();
            connection1.Dispose();
            connection2.Dispose();


            return retorno;
        }


        /// <summary>
        /// Appends the exception text and the line number of its top frame to a log file in the
        /// current directory named log plus the local date in yyyyMMdd form. GetFileLineNumber
        /// gives 0 when no symbol file supplies line information.
        /// </summary>
        public void escribeerror(Exception exDead)
        {
            // true asks for file and line information for each frame.
            StackTrace st = new StackTrace(exDead, true);

            // Get the top stack frame
            StackFrame frame = st.GetFrame(0);

            // Get the line number from the stack frame
            var line = frame.GetFileLineNumber();
            String logMessage = exDead.ToString() + ". In line:" + line;
            // File.AppendText creates the file when it does not exist, so one file collects each
            // day's errors.
            String logfileName = string.Format("log{0:yyyyMMdd}.txt", System.DateTime.Now);
            using (StreamWriter w = File.AppendText(logfileName))
            {
                Log(logMessage, w);
            }
        }

        /// <summary>
        /// Codes whose punches creahoras stores in slots; filled by generaregistro.
        /// </summary>
        private List<string> terminales = new List<string>();
        /// <summary>
        /// Codes whose same-code punch pairs calchoras skips.
        /// </summary>
        private List<string> noTerminales = new List<string>();

        /// <summary>
        /// Static, so one lock serves every instance.
        /// </summary>
        static object threadLock = new object();

        /// <summary>
        /// A null message writes an empty line.
        /// </summary>
        public void Log(string logMessage, TextWriter w)
        {
            w.WriteLine(logMessage ?? "");
        }


        /// <summary>
        /// Result of creahoras: the chosen schedule code and line, the expected time and the night
        /// flag.
        /// </summary>
        private class HorasReturn
        {
            public int hocodigo;
            public int ihcodigo;
            public TimeSpan tiempoesperado;
            public Boolean esnocturna;
        }

        /// <summary>
        /// In-memory row of tblresumen. Insert and Update turn every public property except id into
        /// a column of the same name, so adding a property adds a column to the SQL. Twenty punch
        /// slots, each with hora, fechahora, esadicional and numter, are reached by number through
        /// reflection.
        /// </summary>
        public class tblresumen
        {
            public DateTime fecha { get; set; }
            public int id { get; set; }
            public Boolean esfalta { get; set; }
            public int numtimbradas { get; set; }
            public int mpcodigo { get; set; }
            public int semuestra { get; set; }
            public int is_active { get; set; }
            public int created_by { get; set; }
            public DateTime created_on { get; set; }
            /// <summary>
            /// setTimbrada writes the same instant to a slot's hora and fechahora.
            /// </summary>
            public DateTime hora1 { get; set; }
            public DateTime fechahora1 { get; set; }
            public Int32 esadicional1 { get; set; }
            public string numter1 { get; set; }
            public DateTime hora2 { get; set; }
            public DateTime fechahora2 { get; set; }
            public Int32 esadicional2 { get; set; }
            public string numter2 { get; set; }
            public DateTime hora3 { get; set; }
            public DateTime fechahora3 { get; set; }
            public Int32 esadicional3 { get; set; }
            public string numter3 { get; set; }
            public DateTime hora4 { get; set; }
            public DateTime fechahora4 { get; set; }
            public Int32 esadicional4 { get; set; }
            public string numter4 { get; set; }
            public DateTime hora5 { get; set; }
            public DateTime fechahora5 { get; set; }
            public Int32 esadicional5 { get; set; }
            public string numter5 { get; set; }
            public DateTime hora6 { get; set; }
            public DateTime fechahora6 { get; set; }
            public Int32 esadicional6 { get; set; }
            public string numter6 { get; set; }
            public DateTime hora7 { get; set; }
            public DateTime fechahora7 { get; set; }
            public Int32 esadicional7 { get; set; }
            public string numter7 { get; set; }
            public DateTime hora8 { get; set; }
            public DateTime fechahora8 { get; set; }
            public Int32 esadicional8 { get; set; }
            public string numter8 { get; set; }
            public DateTime hora9 { get; set; }
            public DateTime fechahora9 { get; set; }
            public Int32 esadicional9 { get; set; }
            public string numter9 { get; set; }
            public DateTime hora10 { get; set; }
            public DateTime fechahora10 { get; set; }
            public Int32 esadicional10 { get; set; }
            public string numter10 { get; set; }
            public DateTime hora11 { get; set; }
            public DateTime fechahora11 { get; set; }
            public Int32 esadicional11 { get; set; }
            public string numter11 { get; set; }
            public DateTime hora12 { get; set; }
            public DateTime fechahora12 { get; set; }
            public Int32 esadicional12 { get; set; }
            public string numter12 { get; set; }
            public DateTime hora13 { get; set; }
            public DateTime fechahora13 { get; set; }
            public Int32 esadicional13 { get; set; }
            public string numter13 { get; set; }
            public DateTime hora14 { get; set; }
            public DateTime fechahora14 { get; set; }
            public Int32 esadicional14 { get; set; }
            public string numter14 { get; set; }
            public DateTime hora15 { get; set; }
            public DateTime fechahora15 { get; set; }
            public Int32 esadicional15 { get; set; }
            public string numter15 { get; set; }
            public DateTime hora16 { get; set; }
            public DateTime fechahora16 { get; set; }
            public Int32 esadicional16 { get; set; }
            public string numter16 { get; set; }
            public DateTime hora17 { get; set; }
            public DateTime fechahora17 { get; set; }
            public Int32 esadicional17 { get; set; }
            public string numter17 { get; set; }
            public DateTime hora18 { get; set; }
            public DateTime fechahora18 { get; set; }
            public Int32 esadicional18 { get; set; }
            public string numter18 { get; set; }
            public DateTime hora19 { get; set; }
            public DateTime fechahora19 { get; set; }
            public Int32 esadicional19 { get; set; }
            public string numter19 { get; set; }
            public DateTime hora20 { get; set; }
            public DateTime fechahora20 { get; set; }
            public Int32 esadicional20 { get; set; }
            public string numter20 { get; set; }
            public int hocodigo { get; set; }
            public int ihcodigo { get; set; }
            public int numtimbradaadicional { get; set; }
            public int numeropermisos { get; set; }
            public DateTime horainicio { get; set; }
            public DateTime horafin { get; set; }
            public int sabdomfer { get; set; }
            public int tienenovedad { get; set; }
            public TimeSpan totalhoras { get; set; }
            public TimeSpan tiempotrabajo { get; set; }
            public TimeSpan tiempoesperado { get; set; }
            public TimeSpan horasfalta { get; set; }
            public TimeSpan horasnormales { get; set; }
            public TimeSpan horasnocturnas { get; set; }
            public TimeSpan horassuplementarias { get; set; }
            public TimeSpan horasextraordinarias { get; set; }
            public int hayatraso { get; set; }
            public int numatrasos { get; set; }
            public int sejustificaatraso { get; set; }
            public TimeSpan tiempoatraso { get; set; }
            public TimeSpan tiempoatraso1 { get; set; }
            public TimeSpan tiempoatraso2 { get; set; }
            public TimeSpan tiempojustificadoatraso { get; set; }
            public TimeSpan horasnocturnaspaga { get; set; }
            public TimeSpan horassuplementariaspaga { get; set; }
            public TimeSpan horasextraordinariaspaga { get; set; }
            public TimeSpan tiempojustificado { get; set; }

            public tblresumen() { 
            }

            /// <summary>
            /// Loads only fecha, id, esfalta, numtimbradas and the three paid-time fields; an
            /// object built this way and then saved writes default values into every other column.
            /// </summary>
            public tblresumen(OdbcDataReader reader)
            {
                // Values go through ToString under the thread's culture, so each text must parse
                // as a date, int, True/False or TimeSpan.
                fecha = DateTime.Parse(reader["fecha"].ToString());
                id = int.Parse(reader["id"].ToString());
                esfalta = bool.Parse(reader["esfalta"].ToString());
                numtimbradas = int.Parse(reader["numtimbradas"].ToString());
                horasnocturnaspaga = TimeSpan.Parse(reader["horasnocturnaspaga"].ToString());
                horassuplementariaspaga = TimeSpan.Parse(reader["horassuplementariaspaga"].ToString());
                horasextraordinariaspaga = TimeSpan.Parse(reader["horasextraordinariaspaga"].ToString());
            }

            /// <summary>
            /// contador picks the slot, 1 to 20; any other number finds no property and the call on
            /// the null PropertyInfo throws NullReferenceException.
            /// </summary>
            public void setTimbrada(int contador, DateTime fechahora, Int32 esadicional, string numter)
            {
                Type type = typeof(tblresumen);

                PropertyInfo propertyInfo = type.GetProperty("hora" + contador);
                propertyInfo.SetValue(this, fechahora);

                propertyInfo = type.GetProperty("fechahora" + contador);
                propertyInfo.SetValue(this, fechahora);

                propertyInfo = type.GetProperty("esadicional" + contador);
                propertyInfo.SetValue(this, esadicional);

                propertyInfo = type.GetProperty("numter" + contador);
                propertyInfo.SetValue(this, numter);
            }

            /// <summary>
            /// An unset slot returns DateTime.MinValue.
            /// </summary>
            public DateTime getFechaHora(int contador)
            {
                Type type = typeof(tblresumen);

                PropertyInfo propertyInfo = type.GetProperty("fechahora" + contador);
                return (DateTime)(propertyInfo.GetValue(this));
            }

            /// <summary>
            /// An unset slot returns null.
            /// </summary>
            public string getTerminal(int contador)
            {
                Type type = typeof(tblresumen);

                PropertyInfo propertyInfo = type.GetProperty("numter" + contador);
                return (string)(propertyInfo.GetValue(this));
            }

            /// <summary>
            /// Builds the column list and the ? list from the same property list in the same order,
            /// so each parameter lands on its column, which matters because ODBC binds ? by
            /// position. Values written as a NULL literal add no parameter, which keeps positions
            /// aligned.
            /// </summary>
            public void Insert(OdbcConnection connection1, OdbcCommand cmd1)
            {
                Type type = typeof(tblresumen);
                List<PropertyInfo> propertyInfos = new List<PropertyInfo>(type.GetProperties());
                string cadena2 = "insert into tblresumen (";

                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    // id is left out of the insert, and the object's id stays 0 afterwards.
                    if (propertyInfo.Name == "id")
                    {

                    }
                    else
                        cadena2 += propertyInfo.Name + ",";
                }

                cadena2 = cadena2.Substring(0, cadena2.Length - 1) + ") values(";
                cmd1.Parameters.Clear();

                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    // DateTime.MinValue means unset: fechahora columns get NULL, other date
                    // columns the text 00:00:00. Set dates are sent as yyyy-MM-dd HH:mm:ss text
                    // and other values as their ToString text, so bools go as True or False and
                    // TimeSpans in forms such as 01:30:00.
                    if (propertyInfo.Name == "id")
                    {

                    }
                    else if (propertyInfo.PropertyType == typeof(DateTime))
                        if ((DateTime)propertyInfo.GetValue(this) == DateTime.Parse("0001-01-01"))
                            if (propertyInfo.Name.Contains("fechahora"))
                                cadena2 += "NULL,";
                            else
                                cadena2 += parametro(cmd1, propertyInfo.Name, "00:00:00");
                        else
                            cadena2 += parametro(cmd1, propertyInfo.Name, ((DateTime)propertyInfo.GetValue(this)).ToString("yyyy-MM-dd HH:mm:ss"));
                    else
                        if (propertyInfo.Name.Contains("numter"))
                            if (propertyInfo.GetValue(this) == null)
                                cadena2 += "NULL,";
                            else
                                cadena2 += parametro(cmd1, propertyInfo.Name, propertyInfo.GetValue(this)?.ToString());
                        else
                            cadena2 += parametro(cmd1, propertyInfo.Name, propertyInfo.GetValue(this)?.ToString());

                }
                // Drops the trailing comma and closes the value list.
                cadena2 = cadena2.Substring(0, cadena2.Length - 1) + ")";
                try
                {
                    connection1.Open();
                    cmd1.CommandText = cadena2;
                    cmd1.CommandType = CommandType.Text;
                    cmd1.Connection = connection1;
                    cmd1.ExecuteNonQuery();
                    connection1.Close();
                }
                catch (Exception e)
                {
                    // The new Exception carries only the message, so the original type and stack
                    // trace are lost, but checks on the message text still work.
                    throw new Exception(e.Message);
                }                
            }

            /// <summary>
            /// Same property walk as Insert, producing column=? pairs, with id used only in the
            /// where clause. Example: update  tblresumen set fecha=?,esfalta=?,... where id = 42.
            /// </summary>
            public void Update(OdbcConnection connection1, OdbcCommand cmd1)
            {
                Type type = typeof(tblresumen);
                List<PropertyInfo> propertyInfos = new List<PropertyInfo>(type.GetProperties());
                string cadena2 = "update  tblresumen set ";
                cmd1.Parameters.Clear();

                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    if (propertyInfo.Name == "id")
                        continue;
                    else
                        cadena2 += propertyInfo.Name + "=";
                    // Same value rules as Insert.
                    if (propertyInfo.PropertyType == typeof(DateTime))
                        if ((DateTime)propertyInfo.GetValue(this) == DateTime.Parse("0001-01-01"))
                            if (propertyInfo.Name.Contains("fechahora"))
                                cadena2 += "NULL,";
                            else
                                cadena2 += parametro(cmd1, propertyInfo.Name, "00:00:00");
                        else
                            cadena2 += parametro(cmd1, propertyInfo.Name, ((DateTime)propertyInfo.GetValue(this)).ToString("yyyy-MM-dd HH:mm:ss"));
                    else
                        if (propertyInfo.Name.Contains("numter"))
                            if (propertyInfo.GetValue(this) == null)
                                cadena2 += "NULL,";
                            else
                                cadena2 += parametro(cmd1, propertyInfo.Name, propertyInfo.GetValue(this)?.ToString());
                        else
                            cadena2 += parametro(cmd1, propertyInfo.Name, propertyInfo.GetValue(this)?.ToString());
                }

                // The id is appended as a number; errors from the update propagate unchanged.
                cadena2 = cadena2.Substring(0, cadena2.Length - 1) + " where id = " + this.id;
                connection1.Open();
                cmd1.CommandText = cadena2;
                cmd1.CommandType = CommandType.Text;
                cmd1.Connection = connection1;
                cmd1.ExecuteNonQuery();
                connection1.Close();
            }


            /// <summary>
            /// Adds the value as a string parameter, with null turned into an empty string, and
            /// returns the placeholder with its comma.
            /// </summary>
            private static string parametro(OdbcCommand cmd1, string nombre, string valor)
            {
                cmd1.Parameters.AddWithValue(nombre, valor ?? "");
                return "?,";
            }

            /// <summary>
            /// An id of 0 marks a row that has not been stored yet.
            /// </summary>
            public void save(OdbcConnection connection1, OdbcCommand cmd1)
            {
                if (this.id == 0)
                {
                    Insert(connection1, cmd1);
                }
                else
                {
                    Update(connection1, cmd1);
                }                
            }
        }
        
    }

}
