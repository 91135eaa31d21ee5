/*
 * Rebuilds attendance data over ODBC for a range of days and a set of active employees, taking
 * four arguments: a filter, a start date and an end date in yyyyMMdd form, and a row count. It
 * deletes the generated extra-punch and permission rows in the window and inserts them again into
 * tblregistros, then fills their fechahora. Next it reads the lateness tolerance and, for each
 * selected employee, clears tblresumen_gen and calls main_proceso, which hands each day to
 * Procesa.generaregistro. After that it rounds minutes and fills the decimal-hour columns in
 * tblresumen. The whole sequence is retried up to three times on deadlock, and Main returns 1 only
 * on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Odbc;
using System.Threading;
using System.Globalization;
using System.Threading.Tasks;
using System.IO;


namespace procesalince
{
    class Program
    {
        /// <summary>
        /// Exit code is 1 when processing finished and 0 for every other outcome, including bad
        /// arguments and errors, so callers must treat 0 as failure. Every message that is logged
        /// is appended to a file named "log" plus the current local date as yyyyMMdd, in the
        /// working directory.
        /// </summary>
        static int Main(string[] args)
        {
            string logfileName;

            // Any call with fewer than four arguments stops here: it prints usage, appends the
            // message to the day's log file and returns 0 without touching the database.
            if (args.Length == 0 | args.Length < 4)
            {
                Console.WriteLine("Ingrese los parámetros de procesamiento, o no están todos");
                Console.WriteLine("Uso: procesalince <string> <string> <string> <string>");
                //log
                logfileName = string.Format("log{0:yyyyMMdd}.txt", DateTime.Now);
                // File.AppendText creates the day's log file if it does not exist yet and
                // otherwise appends to it, so all runs on one day share one file.
                using (StreamWriter sr2 = File.AppendText(logfileName))
                {
                    sr2.WriteLine("Ingrese los parámetros de procesamiento, o no están todos");
                }
                return 0;
            }
            
            try
            {
                Console.WriteLine("Inicia procesamiento");
                string consulta = "";
                // The first argument is text for a SQL condition on tblpersonal, or anything
                // containing '*' to select all active staff. The second and third are yyyyMMdd
                // dates, and the fourth is the maximum number of employees.
                string codigo = args[0];
                string fechainicio = args[1];
                string fechafinal = args[2];
                string empantallacant = args[3];
                int p = 0;
                Console.WriteLine(codigo);
                Console.WriteLine(fechainicio);
                Console.WriteLine(fechafinal);
                Console.WriteLine(empantallacant);
                

                // Stays zero unless tblparcontasist supplies a tolerance below. It is passed to
                // every main_proceso call.
                TimeSpan tolatrasosint = TimeSpan.Parse("00:00");

                // A '*' anywhere in the first argument drops the filter entirely. Any other value
                // is appended verbatim after " AND " in the WHERE clause of the personnel query.
                if (codigo.Contains('*'))
                {
                    codigo = "";
                }
                else
                {
                    codigo = " AND " + codigo;
                }

                string connectionStr = procesalince.Properties.Settings.Default.linceConnectionString;

                // Two connections on one connection string: cn carries the long-lived data readers
                // and cn2 runs the deletes, inserts and updates issued while a reader on cn is
                // still open.
                OdbcConnection cn = new OdbcConnection(connectionStr);
                OdbcConnection cn2 = new OdbcConnection(connectionStr);

                OdbcCommand cmd = new OdbcCommand();
                OdbcCommand cmd2 = new OdbcCommand();
                OdbcCommand cmd3 = new OdbcCommand();
                OdbcCommand cmd4 = new OdbcCommand();

                OdbcDataReader reader;

                // Both dates are eight-digit yyyyMMdd strings, so comparing the digit strings
                // orders them as the dates they stand for. A negative result means the end
                // precedes the start.
                int comparacionfechas = fechafinal.CompareTo(fechainicio);
                bool huboerror = false;

                if(comparacionfechas < 0)
                {
                    Console.WriteLine("El valor de la fecha final no puede ser menor a la inicial");
                    huboerror = true;
                }
                else
                {
                    huboerror = false;
                }

                // With en-US, numbers such as TotalHours are written with a '.' decimal separator
                // when they are concatenated into SQL text below.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

                if (!huboerror)
                {
                    //test a deadlock
                    int maxretries = 3;
                    bool transactionComplete = false;
                    // Each pass runs the full pipeline from the first delete onward. Only a
                    // deadlock error leads to another pass. After three deadlocks the loop ends
                    // with p still 0.
                    while (maxretries > 0 && !transactionComplete)
                    {
                        try
                        {
                            // ParseExact throws on anything not in exact yyyyMMdd form. That error
                            // is not a deadlock, so it is rethrown and Main returns 0.
                            DateTime startd = DateTime.ParseExact(fechainicio, "yyyyMMdd", CultureInfo.InvariantCulture);

                            DateTime endd = DateTime.ParseExact(fechafinal, "yyyyMMdd", CultureInfo.InvariantCulture);
                            // endd is midnight after the final day. The queries below compare with
                            // it using <= as well as <, so some include that midnight.
                            endd = endd.AddDays(1);

                            DateTime endd2 = endd;
                            // endd2 = endd + 40 hours; for a final day D it is D+2 at 16:00. The
                            // deletions use it as their exclusive upper limit.
                            endd2 = endd2.AddHours(40);

                            //borrar la información de adicionales y permisos
                            cn2.Open();
                            // Removes extra-punch and permission rows generated by earlier runs in
                            // the window, so the inserts below do not duplicate them on a rerun.
                            // Ordinary punch rows are left alone.
                            cmd2.CommandText = "delete from tblregistros where fechahora >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fechahora < '" + endd2.ToString("yyyy-MM-dd HH:mm:ss") + "' and (esadicional = 1 or espermiso = 1)";
                            cmd2.CommandType = CommandType.Text;
                            cmd2.Connection = cn2;
                            cmd2.ExecuteNonQuery();
                            cn2.Close();

                            //procesar adicionales
                            cn.Open();
                            // Reads authorized extra punches dated from startd through endd
                            // inclusive, joined to personnel to get each employee's card number.
                            cmd.CommandText = "select ta.mpcodigo, ta.fecha, CAST(ta.hora AS VARCHAR) as hora, pe.tarjeta from tbltimbradasadicionales ta, tblpersonal pe where fecha >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fecha <= '" + endd.ToString("yyyy-MM-dd HH:mm:ss") + "' and pe.id = ta.mpcodigo and ta.autorizado=1";
                            cmd.CommandType = CommandType.Text;
                            cmd.Connection = cn;
                            reader = cmd.ExecuteReader();
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    DateTime fecha = (DateTime)reader["fecha"];
                                    string fechatxt = fecha.ToString("yyyyMMdd");
                                    // The time is cast to text in SQL and parsed back. The "hhmm"
                                    // format then gives four digits with no separator, e.g. 08:05
                                    // becomes "0805", matching the horatxt layout read at the
                                    // fechahora update.
                                    TimeSpan hora = TimeSpan.Parse((string)reader["hora"]);
                                    string horatxt = hora.ToString("hhmm");

                                    cn2.Open();
                                    // Only the card number is bound; date and time go in as text,
                                    // and the row is tagged terminal 'TA'. fechahora is left for
                                    // the bulk update further down.
                                    cmd2.CommandText = "insert into tblregistros (mptarjeta, fechatxt, horatxt, esadicional, terminal) values (?,'" + fechatxt + "','" + horatxt + "',1,'TA')";
                                    cmd2.Parameters.Clear();
                                    // OdbcCommand binds '?' markers by position, so the order of
                                    // AddWithValue calls matters and the names are ignored. A
                                    // DBNull card becomes "" through ToString.
                                    cmd2.Parameters.AddWithValue("@tarjeta", reader["tarjeta"]?.ToString() ?? "");
                                    cmd2.CommandType = CommandType.Text;
                                    cmd2.Connection = cn2;
                                    cmd2.ExecuteNonQuery();
                                    cmd2.Parameters.Clear();
                                    cn2.Close();
                                }
                            }
                            reader.Close();
                            cn.Close();

                            //procesar permisos
                            cn.Open();
                            // Selects authorized permissions that overlap the window in any of
                            // four ways: they start inside it, end inside it, lie wholly inside
                            // it, or begin on or before startd and end on or after it. Each row
                            // carries its concept code (sigla) and the employee's card number.
                            cmd.CommandText = "select pr.id, pr.mpcodigo, co.sigla, pr.fechainicial, pr.fechafinal, CAST(pr.horainicial AS VARCHAR) as horainicial, CAST(pr.horafinal AS VARCHAR) as horafinal, pe.tarjeta from tblpermisos pr, tblpersonal pe, tblconceptos co where ((fechainicial >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fechainicial <= '" + endd.ToString("yyyy-MM-dd HH:mm:ss") + "') or (fechafinal >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fechafinal <= '" + endd.ToString("yyyy-MM-dd HH:mm:ss") + "') or (fechainicial > '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fechafinal < '" + endd.ToString("yyyy-MM-dd HH:mm:ss") + "') or (fechainicial<='" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fechafinal>='" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "')) and pe.id = pr.mpcodigo and co.id = pr.cpcodigo and pr.autorizado = 1";
                            cmd.CommandType = CommandType.Text;
                            cmd.Connection = cn;
                            reader = cmd.ExecuteReader();

                            Procesa procesa = new Procesa();
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    int id = (int)reader["id"];
                                    DateTime fechainicial = (DateTime)reader["fechainicial"];
                                    DateTime fechafinal2 = (DateTime)reader["fechafinal"];
                                    TimeSpan horainicial = TimeSpan.Parse((string)reader["horainicial"]);
                                    string horainicialtxt = horainicial.ToString("hhmm");
                                    TimeSpan horafinal = TimeSpan.Parse((string)reader["horafinal"]);
                                    string horafinaltxt = horafinal.ToString("hhmm");
                                    string sigla = (string)reader["sigla"];

                                    // Clamps the permission to [startd, endd]. A permission from a
                                    // week before startd to a week after endd is therefore
                                    // expanded only over startd through endd.
                                    fechainicial = fechainicial < startd ? startd : fechainicial;
                                    fechafinal2 = fechafinal2 > endd ? endd : fechafinal2;

                                    // Inclusive daily loop: for every day two rows are written,
                                    // one at the start time and one at the end time, each tagged
                                    // with the concept code as terminal.
                                    DateTime dtaux = fechainicial;
                                    while (dtaux <= fechafinal2)
                                    {
                                        string dautxt = dtaux.ToString("yyyyMMdd");
                                        //insertar permiso
                                        cn2.Open();
                                        cmd2.CommandText = "insert into tblregistros (mptarjeta, fechatxt, horatxt, espermiso, terminal) values (?,'" + dautxt + "','" + horainicialtxt + "',1,?)";
                                        cmd2.Parameters.Clear();
                                        cmd2.Parameters.AddWithValue("@tarjeta", reader["tarjeta"]?.ToString() ?? "");
                                        cmd2.Parameters.AddWithValue("@sigla", sigla);
                                        cmd2.CommandType = CommandType.Text;
                                        cmd2.Connection = cn2;
                                        cmd2.ExecuteNonQuery();
                                        cmd2.Parameters.Clear();
                                        cn2.Close();

                                        cn2.Open();
                                        cmd2.CommandText = "insert into tblregistros (mptarjeta, fechatxt, horatxt, espermiso, terminal) values (?,'" + dautxt + "','" + horafinaltxt + "',1,?)";
                                        cmd2.Parameters.Clear();
                                        cmd2.Parameters.AddWithValue("@tarjeta", reader["tarjeta"]?.ToString() ?? "");
                                        cmd2.Parameters.AddWithValue("@sigla", sigla);
                                        cmd2.CommandType = CommandType.Text;
                                        cmd2.Connection = cn2;
                                        cmd2.ExecuteNonQuery();
                                        cmd2.Parameters.Clear();
                                        cn2.Close();
                                        dtaux = dtaux.AddDays(1);
                                    }
                                    TimeSpan tiempopaga;
                                    // Takes the absolute difference of the two times, once per
                                    // permission whatever its number of days. For example, 08:00
                                    // to 12:30 gives 04:30.
                                    if (horafinal >= horainicial)
                                    {
                                        tiempopaga = horafinal - horainicial;
                                    }
                                    else
                                    {
                                        tiempopaga = horainicial - horafinal;
                                    }

                                    cn2.Open();
                                    // Stores the duration twice: as TimeSpan text (04:30 gives
                                    // '04:30:00') and as decimal hours (4.5, written with '.'
                                    // because of the en-US culture).
                                    cmd2.CommandText = "update tblpermisos set tiempo = '" + tiempopaga.ToString() + "', tiempod = " + tiempopaga.TotalHours.ToString() + " where id = " + id.ToString();
                                    cmd2.CommandType = CommandType.Text;
                                    cmd2.Connection = cn2;
                                    cmd2.ExecuteNonQuery();
                                    cn2.Close();
                                }
                            }
                            reader.Close();
                            cn.Close();

                            //actualiza la tabla de registros con las fecha y hora en formato correcto
                            cn2.Open();
                            // Builds fechahora from the text fields, e.g. horatxt "0805" becomes
                            // "08:05:00" after the yyyy-MM-dd date. It covers every row in the
                            // table still marked esprocesado = 0, not just this window, and then
                            // marks them processed so later runs skip them.
                            cmd2.CommandText = "update tblregistros set fechahora = substring(fechatxt,1,4) + '-' + substring(fechatxt,5,2) + '-' + substring(fechatxt,7,2) + ' ' + substring(horatxt,1,2) + ':' + substring(horatxt,3,2) + ':00', esprocesado = 1 where esprocesado = 0";
                            cmd2.CommandType = CommandType.Text;
                            cmd2.Connection = cn2;
                            cmd2.ExecuteNonQuery();
                            cn2.Close();

                            //cargar los datos de la tabla de parámetros De contas
                            
                            cn.Open();
                            // If the table has several rows the loop keeps the last one read; with
                            // no rows the tolerance falls back to zero.
                            cmd.CommandText = "select CAST(tolatrasos AS VARCHAR) as tolatrasos from tblparcontasist";
                            cmd.CommandType = CommandType.Text;
                            cmd.Connection = cn;
                            reader = cmd.ExecuteReader();
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    tolatrasosint = TimeSpan.Parse((string)reader["tolatrasos"]);
                                }
                            } 
                            else
                            {
                                tolatrasosint = TimeSpan.Parse("00:00");
                            }
                            reader.Close();
                            cn.Close();

                            // This single instance is shared by every main_proceso call in this
                            // pass.
                            Procesa procesa2 = new Procesa();

                            //carga de datos personal antes de procesar

                            cn.Open();
                            // int.Parse of the fourth argument throws on non-numeric text, which
                            // ends the run with a return of 0. Only active staff (situacion = 1)
                            // are read, up to that many rows, ordered by surname and then first
                            // names.
                            cmd.CommandText = "select top " + int.Parse(empantallacant).ToString() + " id, nombres, apellidos, tarjeta, lucodigo, grcodigo, CAST(fecaplihorrot AS VARCHAR) as fecaplihorrot, timbra, tarjetac from tblpersonal where situacion = 1 " + codigo + " order by apellidos, nombres";
                            cmd.CommandType = CommandType.Text;
                            cmd.Connection = cn;
                            var tasks = new List<Task>();
                            int hau = 0;

                            reader = cmd.ExecuteReader();

                            logfileName = string.Format("log{0:yyyyMMdd}.txt", DateTime.Now);

                            // Writes a start timestamp to the day's log before any employee is
                            // processed.
                            using (StreamWriter sr2 = File.AppendText(logfileName))
                            {
                                procesa2.Log(DateTime.Now.ToString(), sr2);
                            }

                            if (reader.HasRows)
                            {
                                //limpiar tblresumen del personal y del rango
                                while (reader.Read())
                                {
                                    // Employee ids and dates of application are read before
                                    // main_proceso is called, which reads further columns from the
                                    // same current row without advancing the reader.
                                    string fecaplihorrottxt = (string)reader["fecaplihorrot"];
                                    int codigoI = (int)reader["id"];

                                    cn2.Open();
                                    // Clears this employee's tblresumen_gen rows in [startd,
                                    // endd2) before the day-by-day regeneration.
                                    cmd2.CommandText = "delete from tblresumen_gen where mpcodigo = " + codigoI.ToString() + " and fecha >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fecha < '" + endd2.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                                    cmd2.CommandType = CommandType.Text;
                                    cmd2.Connection = cn2;
                                    cmd2.ExecuteNonQuery();
                                    cn2.Close();

                                    main_proceso(reader, startd, endd, procesa2, tolatrasosint, fecaplihorrottxt);
                                    hau++;
                                }
                            }
                            reader.Close();
                            cn.Close();


                            //Redondeo de minutos tblresumen
                            cn.Open();
                            // Every rounding rule is applied in the order the rows are read. A
                            // rule replaces the minute part of the chosen tblresumen columns with
                            // its redondeo when the minutes fall within desde..hasta. The updates
                            // cover all employees' rows in the window, not only those processed in
                            // this run.
                            cmd.CommandText = "select desde, hasta, redondeo, aplicahorasnormales, aplicahorasnocturnas, aplicahorassuplementarias, aplicahorasextraordinarias from tblredondeominutos";
                            cmd.CommandType = CommandType.Text;
                            cmd.Connection = cn;
                            reader = cmd.ExecuteReader();
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    int desde = (int)reader["desde"];
                                    int hasta = (int)reader["hasta"];
                                    int redondeo = (int)reader["redondeo"];
                                    bool aplicahorasnormales = (bool)reader["aplicahorasnormales"];
                                    bool aplicahorasnocturnas = (bool)reader["aplicahorasnocturnas"];
                                    bool aplicahorassuplementarias = (bool)reader["aplicahorassuplementarias"];
                                    bool aplicahorasextraordinarias = (bool)reader["aplicahorasextraordinarias"];

                                    if (aplicahorasnormales)
                                    {
                                        // Strips the minutes and adds redondeo. With desde 50,
                                        // hasta 59 and redondeo 60, 07:55 becomes 07:00 + 60
                                        // minutes = 08:00. With desde 1, hasta 14 and redondeo 0,
                                        // 07:10 becomes 07:00.
                                        consulta = "update tblresumen set horasnormales = dateadd(minute, " + redondeo.ToString() + ", dateadd(minute,-datepart(minute, horasnormales), horasnormales))where fecha >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fecha <= '" + endd.ToString("yyyy-MM-dd HH:mm:ss") + "' and datepart(minute, horasnormales) >= " + desde.ToString() + " and datepart(minute, horasnormales) <= " + hasta.ToString();
                                        
                                        cn2.Open();
                                        cmd2.CommandText = consulta;
                                        cmd2.CommandType = CommandType.Text;
                                        cmd2.Connection = cn2;
                                        cmd2.ExecuteNonQuery();
                                        cn2.Close();
                                    }
                                    if (aplicahorasnocturnas)
                                    {
                                        consulta = "update tblresumen set horasnocturnas = dateadd(minute, " + redondeo.ToString() + ", dateadd(minute,-datepart(minute, horasnocturnas), horasnocturnas))where fecha >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fecha <= '" + endd.ToString("yyyy-MM-dd HH:mm:ss") + "' and datepart(minute, horasnocturnas) >= " + desde.ToString() + " and datepart(minute, horasnocturnas) <= " + hasta.ToString();
                                        cn2.Open();
                                        cmd2.CommandText = consulta;
                                        cmd2.CommandType = CommandType.Text;
                                        cmd2.Connection = cn2;
                                        cmd2.ExecuteNonQuery();
                                        cn2.Close();
                                    }
                                    if (aplicahorassuplementarias)
                                    {
                                        consulta = "update tblresumen set horassuplementarias = dateadd(minute, " + redondeo.ToString() + ", dateadd(minute,-datepart(minute, horassuplementarias), horassuplementarias))where fecha >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fecha <= '" + endd.ToString("yyyy-MM-dd HH:mm:ss") + "' and datepart(minute, horassuplementarias) >= " + desde.ToString() + " and datepart(minute, horassuplementarias) <= " + hasta.ToString();
                                        cn2.Open();
                                        cmd2.CommandText = consulta;
                                        cmd2.CommandType = CommandType.Text;
                                        cmd2.Connection = cn2;
                                        cmd2.ExecuteNonQuery();
                                        cn2.Close();
                                    }
                                    if (aplicahorasextraordinarias)
                                    {
                                        consulta = "update tblresumen set horasextraordinarias = dateadd(minute, " + redondeo.ToString() + ", dateadd(minute,-datepart(minute, horasextraordinarias), horasextraordinarias))where fecha >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fecha <= '" + endd.ToString("yyyy-MM-dd HH:mm:ss") + "' and datepart(minute, horasextraordinarias) >= " + desde.ToString() + " and datepart(minute, horasextraordinarias) <= " + hasta.ToString();
                                        cn2.Open();
                                        cmd2.CommandText = consulta;
                                        cmd2.CommandType = CommandType.Text;
                                        cmd2.Connection = cn2;
                                        cmd2.ExecuteNonQuery();
                                        cn2.Close();
                                    }
                                }
                            }
                            reader.Close();
                            cn.Close();

                            //actualizar los campos decimales de las horas de tblresumen
                            consulta = "update tblresumen set totalhorasd = datediff(second, 0, totalhoras) / (60.0 * 60.0), tiempotrabajod = datediff(second, 0, tiempotrabajo) / (60.0 * 60.0), tiempoesperadod = datediff(second, 0, tiempoesperado) / (60.0 * 60.0), tiempofaltad = datediff(second, 0, horasfalta) / (60.0 * 60.0), horasnormalesd = datediff(second, 0, horasnormales) / (60.0 * 60.0), horasnocturnasd = datediff(second, 0, horasnocturnas) / (60.0 * 60.0), horasnocturnaspagad = datediff(second, 0, horasnocturnaspaga) / (60.0 * 60.0), horassuplementariasd = datediff(second, 0, horassuplementarias) / (60.0 * 60.0), horassuplementariaspagad = datediff(second, 0, horassuplementariaspaga) / (60.0 * 60.0), horasextraordinariasd = datediff(second, 0, horasextraordinarias) / (60.0 * 60.0), horasextraordinariaspagad = datediff(second, 0, horasextraordinariaspaga) / (60.0 * 60.0), tiempoatrasod = datediff(second, 0, tiempoatraso) / (60.0 * 60.0), tiempojustificadoatrasod = datediff(second, 0, tiempojustificadoatraso) / (60.0 * 60.0), tiempojustificadod = datediff(second, 0, tiempojustificado) / (60.0 * 60.0), tiempoinjustificadod = datediff(second, 0, tiempoinjustificado) / (60.0 * 60.0), tiempoarecuperard = datediff(second, 0, tiempoarecuperar) / (60.0 * 60.0), tiemposinremuneraciond = datediff(second, 0, tiemposinremuneracion) / (60.0 * 60.0) where fecha >= '" + startd.ToString("yyyy-MM-dd HH:mm:ss") + "' and fecha <= '" + endd.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                            // Fills every *d column with decimal hours: datediff counts seconds
                            // from the base date, and dividing by 3600 turns 07:30 into 27000
                            // seconds and then 7.5. It runs after the rounding so the decimals
                            // reflect the rounded times.
                            cn2.Open();
                            cmd2.CommandText = consulta;
                            cmd2.CommandType = CommandType.Text;
                            cmd2.Connection = cn2;
                            cmd2.ExecuteNonQuery();
                            cn2.Close();

                            Console.WriteLine("Se realizó el procesamiento.");
                            // p becomes 1 only here, after the full pipeline. Setting
                            // transactionComplete ends the retry loop.
                            p = 1;
                            transactionComplete = true;

                        }
                        catch (Exception Err)
                        {
                            Console.WriteLine(Err.Message + Err.StackTrace.ToString());
                            //log
                            string logfileName2 = string.Format("log{0:yyyyMMdd}.txt", DateTime.Now);

                            using (StreamWriter sr2 = File.AppendText(logfileName2))
                            {
                                sr2.WriteLine(Err.Message);
                            }

                            // A deadlock is recognised only by "deadlock" appearing in the
                            // message, compared in lower case. Both connections are closed so the
                            // next pass can call Open on them again.
                            if (Err.Message.ToLower().Contains("deadlock"))
                            {
                                Console.WriteLine("Se produce en calchoras: " + Err.Message);
                                if (cn.State == ConnectionState.Open) { cn.Close(); }
                                if (cn2.State == ConnectionState.Open) { cn2.Close(); }
                                //Wait for the other transaction to complete.
                                Random rand = new Random();
                                // Random.Next excludes the upper bound, so the wait is between
                                // 1000 and 4999 ms before the next pass starts again from the
                                // first delete.
                                Thread.Sleep(rand.Next(1000, 5000));
                                Procesa procesa3 = new Procesa();
                                procesa3.escribeerror(Err);
                                maxretries--;
                            }
                            else
                            {
                                Procesa procesa3 = new Procesa();
                                procesa3.escribeerror(Err);
                                // Any other error is recorded through escribeerror and leaves the
                                // retry loop. The outer catch then logs its message and Main
                                // returns 0.
                                throw Err;
                            }
                        }
                    } //fin test 
                }
                else
                {
                    p = 0;
                }

                cmd.Dispose();
                cmd2.Dispose();
                cn.Dispose();
                cn2.Dispose();

                // 1 after a completed pass. 0 if the end date came before the start or every pass
                // hit a deadlock.
                return p;

            }
            catch (Exception Err)
            {
                // Only the message goes to the log file; the stack trace appears on the console
                // only.
                Console.WriteLine(Err.Message + Err.StackTrace.ToString());
                //log
                string logfileName2 = string.Format("log{0:yyyyMMdd}.txt", DateTime.Now);

                using (StreamWriter sr2 = File.AppendText(logfileName2))
                {
                    sr2.WriteLine(Err.Message);
                }
                
            }

            // Reached only after the outer catch, so every exception ends with exit code 0.
            return 0;
        }

        /// <summary>
        /// Handles the employee on the caller's current reader row. It logs the name, picks the
        /// group schedule (replaced by the rotating one when tblgrupohorario.rotativo is true) and
        /// loads the employee's tblresumen rows into a list. It then calls generaregistro once per
        /// day with the same schedule, tolerance, date of application and list. It opens its own
        /// connection because the caller's cn is busy with that reader.
        /// </summary>
        static void main_proceso(OdbcDataReader reader, DateTime fechainicio, DateTime fechafinal, Procesa procesa, TimeSpan tolatrasosint, string fecaplihorrottxt)
        {
            //avoid decimal convertion issues
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            // apellidos and nombres are cast straight to string, so a NULL in either throws
            // InvalidCastException into Main's retry handling.
            Console.WriteLine("{0} {1}", (string)reader["apellidos"], (string)reader["nombres"]);
            string quien = (string)reader["apellidos"] + " " + (string)reader["nombres"];
            //log
            string logfileName = string.Format("log{0:yyyyMMdd}.txt", DateTime.Now);

            using (StreamWriter sr2 = File.AppendText(logfileName))
            {
                procesa.Log(quien, sr2);
            }
            //necesito el grupo horario del empleado
            List<int> horarioI = procesa.generahorario((int)reader["grcodigo"]);

            bool rotativo = false;
            string connectionStr = procesalince.Properties.Settings.Default.linceConnectionString;

            var cn = new OdbcConnection(connectionStr);
            var cmd = new OdbcCommand();
            cn.Open();
            cmd.CommandText = "select rotativo from tblgrupohorario where id = " + ((int)reader["grcodigo"]).ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Connection = cn;
            OdbcDataReader reader2 = cmd.ExecuteReader();

            //horario cambiante
            if (reader2.Read())
            {
                // The flag is read through ToString and TryParse. A boolean column gives "True" or
                // "False", which parse, while DBNull gives "" and leaves rotativo false. When no
                // group row exists the schedule stays non-rotating.
                bool.TryParse(reader2["rotativo"].ToString(), out rotativo);

                if (rotativo)
                {
                    horarioI = procesa.generaHorariosRotativos((int)reader["grcodigo"]);
                }
            }
            reader2.Close();

            //cagar los datos de tblresumen de ese mes en una lista

            List<Procesa.tblresumen> registrosresumen = new List<Procesa.tblresumen>();

            // Bounds are inclusive, and fechafinal here is the caller's endd, so the employee's
            // row for the midnight after the final day is loaded too.
            string consulta = "select * from tblresumen where mpcodigo = " + reader["id"]?.ToString() + " and fecha >= '" + fechainicio.ToString("yyyy-MM-dd HH:mm:ss") + "' and fecha <= '" + fechafinal.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            cmd.CommandText = consulta;
            cmd.CommandType = CommandType.Text;
            cmd.Connection = cn;

            reader2 = cmd.ExecuteReader();

            if (reader2.HasRows)
            {
                while (reader2.Read())
                {
                    // Each summary row is copied into a Procesa.tblresumen before the reader
                    // closes. The list is then shared across all daily generaregistro calls.
                    registrosresumen.Add(new Procesa.tblresumen(reader2));
                }
            }
            reader2.Close();
            cmd.Dispose();
            cn.Dispose();

            DateTime dividirfechaini = fechainicio;

            // The date of application arrives as varchar text from SQL and is parsed with the
            // en-US culture set above. Text it cannot parse throws, which Main treats as a
            // non-deadlock error.
            DateTime fecaplicadad = DateTime.Parse(fecaplihorrottxt);

            //si la fecha de inicio de proceso es menor a la fecha de aplicación, la obvio
            if (fechainicio <= fecaplicadad)
            {
                fechainicio = fecaplicadad;
            }

            var tasksrot = new List<Action>();

            int p = 0;

            // Inclusive loop from the start date passed in through fechafinal (the caller's endd).
            // A three-day range S..S+2 has endd S+3, so it makes four calls.
            while (dividirfechaini <= fechafinal)
            {
                // The reader is still positioned on this employee's row, so generaregistro can
                // read the personnel columns itself. The summary list is shared by all these
                // calls.
                procesa.generaregistro(reader, dividirfechaini, horarioI, tolatrasosint, fecaplihorrottxt, rotativo, registrosresumen);

                dividirfechaini = dividirfechaini.AddDays(1);
                p++;
            }

            int degreesOfParallelism = Math.Max(Environment.ProcessorCount, 1);
            var paralellOption = new ParallelOptions() { MaxDegreeOfParallelism = degreesOfParallelism };

            var results = Parallel.ForEach(
                tasksrot,
                paralellOption,
                o => o.Invoke());
        }

    }
}
